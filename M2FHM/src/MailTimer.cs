/*
 * Polls the hMailServer store on each timer tick, keeps only the messages that still need work,
 * and hands each kept message to MailFolder.HandleFolder. GetMesagesIds walks the stored messages
 * and drops those already recorded as deleted, already in the fax table, already queued or
 * cleaned, or failing the sender, attachment, permission or recipient checks. Several of these
 * checks send the sender a failure e-mail. It stops early and returns null when the web admin
 * gives no response or a converter folder reaches its cap, so the remaining messages wait for a
 * later tick. The class is a singleton whose constructor runs Init, which reads every limit from
 * Configurations.
 */
using System;
using System.Linq;
using hMailServer;
using System.Collections.Generic;

using System.IO;

using F2MHelper;

namespace M2FHM
{
	public class MailTimer : SSimpleTimer
	{
        // -------------------------------- EVENTS   -----------------------------
        #region -------------------------------- EVENTS   -----------------------------
        protected event MailTimerHandler _timerHandler;
        protected event MailFolderHandler _folderHandler;
        #endregion -------------------------------- EVENTS   -----------------------------
        // --------------------------------- PROTECTED FILEDS --------------------------------------
        #region --------------------------------- PROTECTED FILEDS --------------------------------------
        protected int _max_recipiens_count = 10;
        /// <summary>
        /// Age in minutes after which a fax-table row counts as timed out in RemoveOldFailed. A
        /// configured 0 falls back to one day, while a negative value switches the timeout off.
        /// </summary>
        protected int deleteOldAfter = DateTimeConstants.MinutesInDay;
		/// <summary>
		/// Time of the last marker line written by TryWriteTModifyLog; it starts at construction
		/// time.
		/// </summary>
		protected DateTime lastModifiedDateTime = DateTime.Now;
		/// <summary>
		/// Cap on entries in the converter folders. Collection stops once either folder count, or
		/// the input folder count plus the ids picked in this pass, reaches this value.
		/// </summary>
		private readonly int MAX_NEEVIA_EMAILS = 20;

        protected readonly int MAX_SLEEP = 30;

        /// <summary>
        /// Set from SEND_EMAIL_INFO. When true, TimerRaised sends an info e-mail for each message
        /// before handing it on.
        /// </summary>
        protected bool is_send_info_email;
		#endregion --------------------------------- PROTECTED FILEDS --------------------------------------
		// --------------------------------- CONSTRUCTORS --------------------------------------
		#region --------------------------------- CONSTRUCTORS --------------------------------------
		private MailTimer() : base()
		{
			Init();
		}
		#endregion --------------------------------- CONSTRUCTORS --------------------------------------
		/// <summary>
		/// Created by the static initializer. The private constructor runs Init, so the
		/// configuration must be readable when the type is first used.
		/// </summary>
		static readonly MailTimer _instance = new MailTimer();

		// --------------------------------- PUBLIC METHODS --------------------------------------
		#region --------------------------------- PUBLIC METHODS --------------------------------------
		public static MailTimer Instance
		{
			get { return _instance; }
		}
		#endregion --------------------------------- PUBLIC METHODS --------------------------------------

		// --------------------------------- PROTECTED OVERRIDED METHODS --------------------------------------
		#region --------------------------------- PROTECTED OVERRIDED METHODS --------------------------------------
		protected override void Init()
		{
			base.Init();

			Configurations config = Configurations.Instance;
			
			// Names the timer after the runtime type and takes its period from the required
			// TIMER_TIMEOUT setting.
			SetProperties(GetType().Name, 
			              config.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));
			
			Root = Folders.Instance.MailsFolder;
			_max_recipiens_count = config.GetInt(ConfigOptionalNames.MAX_RECIPIENTS);

			deleteOldAfter = config.GetInt(ConfigOptionalNames.DELETE_MESSAGES_OLDER_AFTER);
			
			// A missing or zero setting maps to a one-day timeout, so 0 becomes
			// DateTimeConstants.MinutesInDay. Negative values are kept and disable the timeout in
			// RemoveOldFailed.
			if (deleteOldAfter == 0)
				deleteOldAfter = DateTimeConstants.MinutesInDay;
			
            is_send_info_email = config.GetBool(ConfigOptionalNames.SEND_EMAIL_INFO);
        }
		
        protected void test()
        {
            try
            {
                IniFile ini = IniFile.Instance;

                if (!File.Exists(ini.FilePath))
                {
                    return;
                }

                ini.Write(IniSections.SERVER_BUILD_NUMBER, IniKeys.RX_ID, @"C:/Neevia/I");
                ini.Write(IniSections.SERVER_BUILD_NUMBER, IniKeys.TX_ID, @"C:/Neevia/O");

                var a = ini.Read(IniSections.SERVER_BUILD_NUMBER, IniKeys.RX_ID);
                var b = ini.Read(IniSections.SERVER_BUILD_NUMBER, IniKeys.TX_ID);
            }
            catch (Exception err)
            {
                logger.Error("Failed to init configuration file. Error: {0}", err.Message);
            }
        }
        protected void test_3()
        {
            JsonFax j = new JsonFax(12345, "42342");
            j.UpdatePropValue(JsonElements.FAX_DURATION, 222);
			CdrDbSchema elem = Json2Cdr.GetCdrColumn(JsonElements.ID);
			j.error = 200;
		}
        protected void test_1()
        {
            EmailFolder e = EmailFolder.Instance;

            e.test();

        }
        protected void test_2(Message msg)
        {
            try
            {
                Attachment attach = msg.Attachments[0];
#pragma warning disable 168
                string fn = attach.Filename;
                string et = Utils.GetExtension(attach.Filename);
#pragma warning restore 168
                
                string path = Folders.Instance.TempFolder;
                string fullpath = Utils.Combine(path, "123." + et);
                
                attach.SaveAs(fullpath);
                attach.Delete();
                msg.Attachments.Add(fullpath);
                msg.Save();
            }
            catch (Exception err)
            {
                logger.Error(err.Message);
            }
        }
        /// <summary>
        /// Writes a marker line through the error logger at most once per 100 seconds. A call 101 s
        /// after the last write logs the line and resets lastModifiedDateTime; a call at 99 s does
        /// nothing.
        /// </summary>
        protected void TryWriteTModifyLog()
        {
            DateTime now = DateTime.Now;

            if ((now - lastModifiedDateTime).TotalSeconds > 100)
            {
                logger.Error("==================   NOT ERROR!!!    UPDATING LOG FILE LAST MODIFIED TIME     =======================");
                lastModifiedDateTime = now;
            }
        }
        /// <summary>
        /// Runs one tick: it collects the ids, then for each id fetches the message again,
        /// optionally sends the info e-mail, and passes the message to MailFolder.HandleFolder. Any
        /// exception ends the whole tick and is logged, and the remaining ids wait for the next
        /// tick.
        /// </summary>
        public override void TimerRaised()
		{
			try
			{
                List<long> input_msgs_ids = GetMesagesIds();
				
				// Null means GetMesagesIds stopped early or failed. An empty list means no message
				// passed the filters.
				if (input_msgs_ids == null || input_msgs_ids.Count == 0)
                {
					return;
                }
				
				HMailServer server = HMailServer.Instance;
				MailFolder folder  = MailFolder.Instance;
				
				Message msg;

                int input_msg_count = input_msgs_ids.Count;
				int counter         = 1;

                if (input_msg_count > 0)
				{
					logger.Trace("{0} not handled  hMailMessage(s) .", input_msg_count);
				}

                foreach (long id in input_msgs_ids)
				{
					// Each message is fetched again by id, so one removed since collection comes
					// back null and is skipped. The counter in the log advances only for messages
					// that were found.
					msg = server.GetMessage(id);
					
					if (msg == null)
					{
						logger.Info("Message [ ID = {0} ] was handled and removed from folders. Do nothing.", id);
						continue;
					}

                    if (is_send_info_email)
                    {
                        Email.Instance.SendEmailInfo(msg);
                    }
					
					folder.HandleFolder(msg);

                    logger.Info("Mail timer continue handling the message  id = {0}. Counter : {1}, from count: {2}."
					               ,id, counter++, input_msg_count);
				}
            }
            catch (Exception err)
			{
				logger.Error("Failed to handle messages. Error: '{0}'. Inner error: {1}.", err.Message, err.InnerException);
			}
		}
		#endregion --------------------------------- PROTECTED OVERRIDED METHODS --------------------------------------
		// --------------------------------- PRIVATE METHODS --------------------------------------
		#region --------------------------------- PRIVATE METHODS --------------------------------------
		private List<long> GetMesagesIds()
		{
			// Builds the list of ids to process in this tick. It returns null when the server
			// handle is invalid, the store is empty, the web admin does not respond, a converter
			// folder is full, or an exception is caught.
			HMailServer hmsvr = HMailServer.Instance;
			
			if (!hmsvr.IsValid)
			{
				logger.Warn("Failed to find the account.");
				return null;
			}

			try
			{
				long id;

                Message msg;
				
				Messages msgs = hmsvr.GetMessages();
				
				// With no messages on the server, the remembered deleted ids are dropped as well.
				if (msgs == null || msgs.Count == 0)
				{
					logger.Debug("No messages.");
					DeletedMessageIds.Instance.Clear();
					return null;
				}
				
				int count = msgs.Count;

                if (count > 0)
				{
					logger.Debug("Exists {0} hMailServer message(s)!!!!!!!", count);
				}

				List<long> ids = new List<long>();

				// Walks from the last index down to 0. The ids are sorted before returning, so
				// this order only decides which messages get picked first when the folder cap ends
				// the pass.
				for (int ii = count-1; ii > -1; ii--)
				{
					msg = msgs[ii];
					id  = msg.ID;
					
					// The filters run in a fixed order, and each matching branch ends with
					// continue. A message is therefore rejected, or sent a failure reply, by at
					// most one branch.
					if (DeletedMessageIds.Instance.HasId(id))
					{
						logger.Debug("This message was removed and exists into deleted LIST. Ignore. id = {0}. From: {1}. File path: {2}"
						             , id, msg.FromAddress, msg.Filename);
						continue;
					}
					
					if (DeletedItems.Instance.IsMessageIdExist(id))
					{
						logger.Debug("This message was removed. Found in DB. Ignore.");
						continue;
					}

					// A message already in the fax table is never collected again. If its stored
					// error equals the sending-timeout code, it gets a failure reply; otherwise
					// RemoveOldFailed may time it out by age.
					if (FaxItems.Instance.IsMessageIdExist(id))
					{
						ErrorItem failed_by_timeout = Errors.Instance.GetErrorItem(ConfigOptionalNames.DB_ROW_SENDING_MAIL_TIMEOUT);

						int error = 200;

						try
						{
							FaxDbRow row = FaxItems.Instance.GetFirstRow(id);
							object value = row.error.CellValue;
							// A null cell and an unparsable value both fall back to 200. A cell
							// holding "abc" throws in int.Parse, and the catch below sets 200.
							error = value == null ? 200 : int.Parse(value.ToString());
						}
						catch (Exception error_err)
						{
							error = 200;

							logger.Warn("Failed to parse to int table <faxes> error value. Ignore. id = {0}. From: {1}. File path: {2}.  Error: {3}."
							            , id, msg.FromAddress, msg.Filename, error_err.Message);
						}

                        if (error == failed_by_timeout.Error)
						{
							logger.Warn("Message handling timeout error code: {0}. Ignore. id = {1}. From: {2}. Send failed and Remove."
							            , error, msg.ID, msg.FromAddress);
							Email.Instance.SendEmailFailed(msg, failed_by_timeout);
						}
						else
						{
							logger.Trace("This message is converting or sending. Ignore. id = {0}. From: {1}. File path: {2}"
							             , id, msg.FromAddress, msg.Filename);
							RemoveOldFailed(msg);
						}
						continue;
					}
					
					// Ids found in EmailArray or CleanArray are skipped with no reply.
					if (EmailArray.Instance.HasId(id) || CleanArray.Instance.HasId(id))
					{
						logger.Trace("This message is handled. Ignore. id = {0}. From: {1}. File path: {2}"
						             , id, msg.FromAddress, msg.Filename);
						continue;
					}

					// A message without a sender address gets no reply. Only the web admin record
					// is updated with the unexpected-error item, and the id goes into CleanArray,
					// so later ticks skip it at the check above.
					if (string.IsNullOrEmpty(msg.FromAddress))
					{
						logger.Warn("WWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWW");
						logger.Warn("Message has no the from email address value (msg.FromAddress), where msg.From = {0}. Remove ID = {1}"
						            , msg.From, id);
						logger.Warn("WWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWW");
						UpdateWebAdminCdr.Instance.Update(msg, Errors.Instance.GetErrorItem(ConfigOptionalNames.UNEXPECTED_ERROR));
						CleanArray.Instance.Add(id);
						continue;
					}
					
					// Fails a message whose fax row is at least deleteOldAfter minutes old. When
					// there is no fax row this returns false and the checks go on.
					if (RemoveOldFailed(msg))
					{
						continue;
					}

					logger.Info("Start to handle mail message id : {0}. From: {1}. File path: {2}"
					            , id, msg.FromAddress, msg.Filename);
					
					// A message needs at least one attachment or a non-empty body from
					// FaxBody.GetBody. With neither, it gets the no-attachments failure reply.
					if (msg.Attachments.Count == 0 && string.IsNullOrEmpty(FaxBody.GetBody(msg)))
					{
						logger.Warn("Message has no the attchments and body. Send failed and Remove ID = {0}. From: {1}"
						            , id, msg.FromAddress);
						Email.Instance.SendEmailFailed(msg, Errors.Instance.GetErrorItem(ConfigOptionalNames.NO_ATTACHMENTS_ERROR));
						continue;
					}
					
					logger.Info("Mail message has attachments: {0} or body. id: {1}. From: {2}."
					            , msg.Attachments.Count, id, msg.FromAddress);
					
					if (!ConvertExtensions.Instance.IsValid(msg))
					{
						logger.Warn("Message has no valid attchments extension(s). Send failed and Remove ID = {0}. From: {1}"
						            , id, msg.FromAddress);
						
						Email.Instance.SendEmailFailed(msg, Errors.Instance.GetErrorItem(ConfigOptionalNames.NO_ATTACHMENTS_ERROR));
						continue;
					}
					
					logger.Info("Mail message has valid attachments extensions. id: {0}. From: {1}."
					            , id, msg.FromAddress);
					
					// Check $ for valid file names length
					if (!Converter.Instance.IsAttachmentsValidLength(msg))
					{
						logger.Warn("Message has no valid attachments file name length. Send failed and Remove ID = {0}. From: {1}"
						            , id, msg.FromAddress);
						
						Email.Instance.SendEmailFailed(msg, Errors.Instance.GetErrorItem(ConfigOptionalNames.ATTACHMENTS_FILE_NAME_LENGTH_ERROR));
						continue;
					}
					
					logger.Info("Mail message has attachments file names lenfth. Validate email by id: {0}. From: {1}."
					            , id, msg.FromAddress);
					
					// Asks the web admin whether the sender address is allowed. An empty answer
					// skips every check below, so the message is neither failed nor collected in
					// this tick.
					string res = WebRequestManager.ValidateFaxSender(Configurations.Instance.WebAdminUriBuilder, Columns.email.ToString(), msg.FromAddress);
					
					if (!string.IsNullOrEmpty(res))
					{
						// Compared after ToLower. "noresponse" aborts the whole pass with null, so
						// the ids already collected are not handled in this tick either.
						if (res.ToLower().Equals("noresponse"))
						{
							logger.Warn("Fax server is down (error = 'noresponse'). Exit from function. Wait next loop.");
							return null;
						}
						// Any answer other than "ok" counts as a refusal, and the sender gets an
						// alarm and a no-permission failure e-mail.
						if (!res.ToLower().Equals("ok"))
						{
							logger.Warn("The sender: {0} has no permission to this service. Reply message and delete it.", msg.FromAddress);
							
							M2FRestAlarms.Instance.SendUserNoPermission(msg);
							
							Email.Instance.SendEmailFailed(msg, Errors.Instance.GetErrorItem(ConfigOptionalNames.NO_PERMISSION_ERROR));
							continue;
						}
						
						// Recipient numbers are looked up in SMessageNumbers by id, or added there
						// first. Zero numbers, or more than _max_recipiens_count, fails the
						// message; for example, 11 numbers against a limit of 10.
						List<string> numbers = SMessageNumbers.Instance.GetOrAdd(id);
						
						count = numbers.Count;
						
						if (count == 0)
						{
							logger.Warn("Message has no the recipients. Remove. id = {0}. From: {1}. File path: {2}"
							            , id, msg.FromAddress, msg.Filename);
							Email.Instance.SendEmailFailed(msg, Errors.Instance.GetErrorItem(ConfigOptionalNames.NO_RECIPIENT_ERROR));
							
							continue;
						}
						
						if (count > _max_recipiens_count)
						{
							logger.Warn("Message has count of the recipients: {0} more tham max: {1}. Remove."
							            , count, _max_recipiens_count);
							Email.Instance.SendEmailFailed(msg, Errors.Instance.GetErrorItem(ConfigOptionalNames.MAX_RECIPIENTS_COUNT_ERROR));
							continue;
						}

                        // The converter temp folder is checked before the input folder. Reaching
                        // the cap in either one returns null, and the ids gathered so far are
                        // dropped.
                        int neivia_it_folders_count = ConverterTempInFolder.Instance.GetFolderDirsCount();

						if (neivia_it_folders_count >= MAX_NEEVIA_EMAILS)
						{
							logger.Debug("{0} (Nevia\\IT) SECONDARY EMAIL FOLDERS AND FILES are NOT handling by converter. Wait for the release {1} of Nevia IT folder resources"
							             , neivia_it_folders_count, MAX_NEEVIA_EMAILS);
							return null;
						}

                        int neivia_i_folders_count = ConverterInFolder.Instance.GetFolderDirsAndFilesCount();

                        if (neivia_i_folders_count >= MAX_NEEVIA_EMAILS)
						{
							logger.Info("{0} (Nevia\\I) emails and files are handling by converter (MAX_NEEVIA_EMAILS = {1}). Wait for the release of Nevia I folder resources"
							            , neivia_i_folders_count, MAX_NEEVIA_EMAILS);
							return null;
						}

						logger.Info("Added to array for sending to Nevia\\I folder mail message id : {0}. From: {1}. File path: {2}"
						            , id, msg.FromAddress, msg.Filename);
                        ids.Add(id);

                        // Stops once the input folder count plus the picked ids reaches the cap.
                        // For example, 17 busy entries and 3 picked ids make 20 and end the loop.
                        if ((neivia_i_folders_count + ids.Count) >= MAX_NEEVIA_EMAILS)
                        {
                            logger.Debug("{0} emails are sending to converter, {1} emails handling by Nevia, (MAX_NEEVIA_EMAILS = {2}).", ids.Count, neivia_i_folders_count, MAX_NEEVIA_EMAILS);
                            break;
                        }
                    }
				}
				
				if (ids.Count > 0)
				{
					// Sorted in ascending order, so TimerRaised handles the messages in id order.
					ids.Sort();
					logger.Info("Start sending new {0} emails to Nevia.", ids.Count);
				}
				return ids;
			}
			catch (Exception err)
			{
				logger.Error("Failed to handle messages. Error: '{0}'. Inner error: {1}.", err.Message, err.InnerException);
			}
			
			return null;
		}
        /// <summary>
        /// Returns true only after sending the sending-timeout failure e-mail for a message whose
        /// first fax row is at least deleteOldAfter minutes old. With 1440 minutes, a row dated
        /// 1500 minutes ago is failed and one dated 60 minutes ago is kept. A null message, a
        /// disabled timeout, or a missing row or date returns false.
        /// </summary>
        protected bool RemoveOldFailed(Message msg)
        {
			if (msg == null || deleteOldAfter <= 0)
			{
				return false; // never delete messages
			}
            FaxDbRow row = FaxItems.Instance.GetFirstRow(msg.ID);
            
            if (row == null)
            {
                return false;
            }

            object objval = row.date.CellValue;

            if (objval == null)
            {
                return false;
            }
            
            try
            {
                // A date cell that is not a DateTime throws on the cast. The exception is logged
                // and the method returns false.
                DateTime dt = (DateTime)objval;
				DateTime now = DateTime.Now;

                TimeSpan diff = now - dt;
				
				if (diff.TotalMinutes < deleteOldAfter)
				{
					return false;
				}

				ErrorItem ok_item = Errors.Instance.GetErrorItem(ConfigOptionalNames.DB_ROW_SENDING_MAIL_TIMEOUT);
				
				logger.Warn("Message handling timeout after: {0} minutes of the message ID = {1} FromAddress: {2}, From: {3}. Send failed and Remove."
				            , deleteOldAfter, msg.ID, msg.FromAddress, msg.From);
				
				Email.Instance.SendEmailFailed(msg, ok_item);
				return true;
            }
            catch (Exception err)
            {
                logger.Error("Failed to calculate datetime difference of the DB fax item. Error : {0}.", err.Message);
            }
        
			return false;
        }
		/// <summary>
		/// Subscribes the handlers of sel and fol. Each call adds another subscription, so every
		/// call should be paired with one call to DisposeHandler.
		/// </summary>
		public override void CreateHandler()
		{
			_timerHandler += sel.HandleTimer;
			_folderHandler += fol.HandleFolder;
		}

		public override void DisposeHandler()
		{
			_timerHandler -= sel.HandleTimer;
			_folderHandler -= fol.HandleFolder;
		}
		/// <summary>
		/// Raises the folder event with a new sender object and arguments that carry this timer.
		/// Nothing happens when no handler is attached.
		/// </summary>
		public override void RaiseFolderHandled()
		{
			SSimpleTimerEventArgs eve = new SSimpleTimerEventArgs(this);

			if (_folderHandler != null)
			{
				_folderHandler(new Object(), eve);
			}
		}

		/// <summary>
		/// Raises the timer event in the same way, and does nothing when no handler is attached.
		/// </summary>
		protected override void HandleTimerElapsed()
		{
			SSimpleTimerEventArgs eve = new SSimpleTimerEventArgs(this);

			if (_timerHandler != null)
			{
				_timerHandler(new Object(), eve);
			}
		}
        #endregion --------------------------------- PRIVATE METHODS --------------------------------------

    }
}
