/*
 * Exposes create, read, update and delete over HTTP for VirtualLanguage records, using the
 * service's OrmLite connection `Db`. Reads can take an id list, a start/count page, a single id or
 * a name. Create first rejects names found in MicrosoftLanguages. Update only changes existing
 * rows and keeps their names. Delete first checks that no general setting, IVR node or prompt
 * still uses the language. Each write runs in one transaction, and any failure becomes an
 * HttpError. If the rollback itself throws, that rollback error is reported in place of the
 * original one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Ivr.Common.IvrConfig;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceInterface
{
	public class VirtualLanguagesService : Service
	{
		private static Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Culture names that Post refuses as virtual language names. The match ignores case,
		/// because both sides are lowered in CheckNotMicrosoftLanguage.
		/// </summary>
		public static readonly List<string> MicrosoftLanguages = new List<string>
			 {
				"ca-ES",
				"da-DK",
				"de-DE",
				"en-AU",
				"en-CA",
				"en-GB",
				"en-IN",
				"en-US",
				"es-ES",
				"es-MX",
				"fi-FI",
				"fr-CA",
				"fr-FR",
				"it-IT",
				"ja-JP",
				"ko-KR",
				"nb-NO",
				"nl-NL",
				"pl-PL",
				"pt-BR",
				"pt-PT",
				"ru-RU",
				"sv-SE",
				"zh-CN",
				"zh-HK",
				"zh-TW"
			 };

		#region Get

		/// <summary>
		/// Picks one query by precedence. A non-empty IdList wins. Otherwise, only when both Start
		/// and Count are set, it pages: Start=20, Count=10 gives "LIMIT 20,10", which skips 20 rows
		/// and returns up to 10. If only one of the two is set, every row is returned.
		/// </summary>
		public GetAllVirtualLanguagesResponse Get(GetAllVirtualLanguages request)
		{
			var response = new GetAllVirtualLanguagesResponse();
			try
			{
				if (request.IdList != null && request.IdList.Count > 0)
				{
					var virtualLanguagesById = Db.GetByIds<VirtualLanguage>(request.IdList);
					response.VirtualLanguages.AddRange(virtualLanguagesById);
				}

				else
				{
					if (request.Start.HasValue && request.Count.HasValue)
					{
						var virtualLanguagesByStartCount = Db.Select<VirtualLanguage>("LIMIT {0},{1}", request.Start.Value, request.Count.Value);
						response.VirtualLanguages.AddRange(virtualLanguagesByStartCount);
					}

					else
					{
						var virtualLanguages = Db.Select<VirtualLanguage>();
						response.VirtualLanguages.AddRange(virtualLanguages);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure here, including a database error, reaches the caller as 400 Bad
				// Request.
				log.WarnException("error in GetAllVirtualLanguages", ex);
				throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetAllVirtualLanguages", ex));
			}

			return response;
		}

		public GetVirtualLanguageResponse Get(GetVirtualLanguageById request)
		{
			var response = new GetVirtualLanguageResponse();
			VirtualLanguage virtualLanguageById;
			try
			{
				// Returns null rather than throwing when no row has this id, so the null check
				// below turns that case into a 404.
				virtualLanguageById = Db.IdOrDefault<VirtualLanguage>(request.Id);
				if (virtualLanguageById == null)
				{
					log.Error(String.Format("VirtualLanguage doesn't exist"));
					throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("VirtualLanguage does not exist"));

				}
			}
			catch (Exception ex)
			{
				log.Error(String.Format("error in GetVirtualLanguageById"));
				// This also catches the NotFound HttpError thrown just above. A missing id
				// therefore reaches the caller wrapped in this outer "error in
				// GetVirtualLanguageById" message, still as 404.
				throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetVirtualLanguageById", ex));
			}

			response.VirtualLanguage = virtualLanguageById;
			return response;
		}

		public GetVirtualLanguageResponse Get(GetVirtualLanguageByName request)
		{
			var response = new GetVirtualLanguageResponse();
			VirtualLanguage virtualLanguagByName;
			try
			{
				// Lowers both sides, so the name match ignores case. FirstOrDefault returns only
				// one row even if several names differ only in case.
				virtualLanguagByName = Db.FirstOrDefault<VirtualLanguage>(q => q.Name.ToLower() == request.Name.ToLower());
				if (virtualLanguagByName == null)
				{
					log.Error(String.Format("VirtualLanguage doesn't exist"));
					throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("VirtualLanguage does not exist"));

				}
			}
			catch (Exception ex)
			{
				log.Error(String.Format("error in GetVirtualLanguageBySipUri"));
				// Every failure in the lookup, including the not-found error thrown above, is
				// re-wrapped here as 404.
				throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("error in GetVirtualLanguageBySipUri", ex));
			}

			response.VirtualLanguage = virtualLanguagByName;
			return response;
		} 
		#endregion

		#region Post

		public CreateResponse Post(CreateVirtualLanguages request)
		{

			var response = new CreateResponse();

			//verify new virtualLanguage/s don't have microsoft supported language name
			try
			{
				// Runs before the transaction opens, so a clashing name rejects the whole batch
				// before any row is written. The checker's message is passed on inside the 400
				// response.
				CheckNotMicrosoftLanguage(request.VirtualLanguages);
			}
			catch (Exception ex)
			{
				throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(ex.Message, ex));
			}

			// Ids are added in the same order as request.VirtualLanguages, so the caller can match
			// each id to the item it sent.
			var idList = new List<long>(request.VirtualLanguages.Count);
			using (var trans = Db.BeginTransaction())
			{

				try
				{
					long id;
					foreach (VirtualLanguage virtualLanguage in request.VirtualLanguages)
					{
						Db.Insert(virtualLanguage);
						// Must come right after Insert on the same connection, or it would return
						// some other row's id.
						id = Db.GetLastInsertId();
						idList.Add(id);
					}

					// Commit happens only after every insert succeeds. A failure on any item rolls
					// back the rows inserted before it, and idList is never returned.
					trans.Commit();
				}
				catch (Exception ex)
				{
					try
					{
						trans.Rollback();
					}
					catch (Exception genEx)
					{
						log.ErrorException("An exception of type " + genEx.GetType() +
						                   " was encountered while attempting to roll back the transaction.", genEx);
						// When the rollback throws, only the rollback exception is logged and
						// wrapped. The insert error that caused it is dropped.
						throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert virtualLanguage/s failed", genEx));
					}

					log.ErrorException("An exception of type " + ex.GetType() + " was encountered while inserting the data.", ex);
					log.Error("Neither record was written to database.");
					throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Insert virtualLanguage/s failed", ex));
				}
				response.IdList = idList;
				return response;
			}
		}

		#endregion

		#region Put
		public void Put(ModifyVirtualLanguages request)
		{
			using (var trans = Db.BeginTransaction())
			{

				try
				{
					//Verify that all IDs were found in the db
					if (trans.Connection.GetByIds<VirtualLanguage>(request.VirtualLanguages.Select(a => a.Id)).Count != request.VirtualLanguages.Count)
					{
						throw new NotSupportedException("PUT only supports modifying existing data. Use POST to insert new data");
					}

					foreach (VirtualLanguage virtualLanguage in request.VirtualLanguages)
					{
						//Get the VirtualLanguage which should be replaced
						var virtualLanguageDb = trans.Connection.GetByIdOrDefault<VirtualLanguage>(virtualLanguage.Id);

						// This per-item read also supplies the stored name used in the name check
						// below.
						if (virtualLanguageDb == null)
						{
							throw new ArgumentException(String.Format("no VirtualLanguage with Id {0}", virtualLanguage.Id));
						}

						//verify there isn't change in name
						if (!virtualLanguage.Name.Equals(virtualLanguageDb.Name, StringComparison.OrdinalIgnoreCase))
						{
							throw new ArgumentException(String.Format("Updating name is not allowed. '{0}' ===> '{1}'",
																		 virtualLanguageDb.Name, virtualLanguage.Name));
						}

						// The name check ignores case, so a change such as "custom" to "Custom"
						// passes. Update then writes the request object's fields, including that
						// new casing.
						trans.Connection.Update(virtualLanguage);
					}
					// One bad item rolls back the updates already made to earlier items in the
					// same request.
					trans.Commit();
				}
				catch (Exception ex)
				{
					try
					{
						trans.Rollback();
					}
					catch (Exception genEx)
					{
						log.ErrorException("An exception of type " + genEx.GetType() +
										   " was encountered while attempting to roll back the transaction.", genEx);
						throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update virtualLanguage/s failed", genEx));
					}

					log.ErrorException("An exception of type " + ex.GetType() + " was encountered while updating the data.", ex);
					log.Error("Neither record was written to database.");
					throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Update virtualLanguage/s failed", ex));
				}
			}
		}
		#endregion

		#region Delete
		/// <summary>
		/// Both delete routes differ only in where IdList comes from, and both share DoDelete.
		/// </summary>
		public void Delete(DeleteVirtualLanguagesViaUrl request)
		{
			DoDelete(request.IdList);
		}

		public void Delete(DeleteVirtualLanguagesViaBody request)
		{
			DoDelete(request.IdList);
		}

		/// <summary>
		/// A null or empty list is rejected with 400 before any transaction opens. An id with no
		/// row skips the usage checks, but its DeleteById call still runs.
		/// </summary>
		private void DoDelete(List<long> IdList)
		{
			if (IdList != null && IdList.Count > 0)
			{
				using (var trans = Db.BeginTransaction())
				{

					try
					{
						//try delete virtual languages
						foreach (var id in IdList)
						{
							var virtualLangDb = trans.Connection.GetByIdOrDefault<VirtualLanguage>(id);
							if (virtualLangDb != null)
							{
								// The checks run in a fixed order: general settings, then IVRs,
								// then prompts. The first reference found throws and rolls back
								// every delete in the list. For example, with ids [4,7], if 7 is
								// used in a prompt, the delete of 4 is undone too.
								CheckVirtualLangNotUsedInGeneralSettings(virtualLangDb);
								CheckVirtualLangNotUsedInIvrs(virtualLangDb);
								CheckVirtualLangNotUsedInPrompts(virtualLangDb);
							}
							// Deletes through Db, while the lookup above reads through
							// trans.Connection.
							Db.DeleteById<VirtualLanguage>(id);
						}

						trans.Commit();
					}


					catch (Exception ex)
					{
						try
						{
							trans.Rollback();
						}
						catch (Exception genEx)
						{
							log.ErrorException(
								"An exception of type " + genEx.GetType() +
								" was encountered while attempting to roll back the transaction.",
								genEx);
							throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", genEx));
						}

						log.ErrorException(
							"An exception of type " + ex.GetType() +
							" was encountered while deleting the data.",
							ex);

						log.Error(
							"Neither record was written to database.");
						throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Transaction failed", ex));
					}
				}
			}
			else
			{
				log.Error("Can't delete agent/s cause no id had passed");
				throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't delete agent/s cause no id had passed"));

			}
		}

		private void CheckVirtualLangNotUsedInPrompts(VirtualLanguage virtualLangDb)
		{
			// Loads every prompt for each id being deleted, then matches its Language against the
			// name, ignoring case.
			var prompts = Db.Select<TablePrompt>();
			foreach (var prompt in prompts)
			{
				if (string.Compare(prompt.Language, virtualLangDb.Name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					throw new Exception(
						String.Format("The language '{0}' can not be deleted, because it used in prompt '{1}' ",
							virtualLangDb.Name, prompt.Name));
				}
			}
		}

		private void CheckVirtualLangNotUsedInGeneralSettings(VirtualLanguage virtualLangDb)
		{
			//get default langauge
			IvrConfigValueMetadata defaultLan;
			// Only the "Language" config entry counts, and only when it is flagged as a language
			// and holds a string. In that case its SystemValue is compared to the name, ignoring
			// case.
			if (IvrConfigMetadata.ConfigValueMetadata.TryGetValue("Language", out defaultLan) &&
				defaultLan != null && defaultLan.IsLanguage && defaultLan.ValType == ConfigValueTypes.StringVal)
			{
				//check if default language is used
				if (((string)defaultLan.SystemValue).Equals(virtualLangDb.Name, StringComparison.OrdinalIgnoreCase))
				{
					throw new ArgumentException(String.Format("Cannot delete virtual language '{0}' because it used in 'General Settings'", virtualLangDb.Name));
				}
			}
		}


		private void CheckVirtualLangNotUsedInIvrs(VirtualLanguage virtualLanguage)
		{
			// Reads every IVR and walks each node's config for a string "Language" value equal to
			// the name, ignoring case. IVRs without a tree or nodes are skipped, as are nodes
			// without a config.
			var ivrs = Db.Select<TableIvr>();
			foreach (TableIvr ivr in ivrs)
			{
				if (ivr.IvrTree != null && ivr.IvrTree.IvrNodesConfig != null && ivr.IvrTree.IvrNodesConfig.Count > 0)
				{
					foreach (var ivrNodeConfig in ivr.IvrTree.IvrNodesConfig)
					{
						ConfigValueObject langauge;
						if (ivrNodeConfig != null && ivrNodeConfig.Config != null && ivrNodeConfig.Config.TryGetValue("Language", out langauge) &&
							langauge.ValueType == ConfigValueTypes.StringVal &&
							String.Compare(langauge.StringVal, virtualLanguage.Name, StringComparison.OrdinalIgnoreCase) == 0)
						{
							throw new ArgumentException(String.Format("Cannot delete virtual language '{0}' because it used in Ivr '{1}' in Node '{2}'",
							   virtualLanguage.Name, ivr.Name, ivrNodeConfig.Name));
						}
					}
				}
			}
		}

		private void CheckNotMicrosoftLanguage(List<VirtualLanguage> virtualLanguages)
		{
			foreach (VirtualLanguage virtualLanguage in virtualLanguages)
			{
				// Returns the first list entry equal to the name once both are lowered. A non-null
				// result means the name is reserved.
				var msLanguage = MicrosoftLanguages.Where(lang => lang.ToLower() == virtualLanguage.Name.ToLower()).FirstOrDefault();

				if (msLanguage != null)
				{
					// Stops at the first reserved name, so a batch with several reserved names
					// reports only the earliest one. Post turns this exception into 400.
					throw new Exception(String.Format("Cannot add virtual language '{0}' because it microsoft supported language, download it from web", virtualLanguage.Name));
				}
			}
		} 
		#endregion
	}
}
