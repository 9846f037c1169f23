/*
 * Declares the ServiceStack request and response DTOs for backup, restore and recovery operations.
 * Each request class is bound by its Route attribute to a path and HTTP verb, and its IReturn<T>
 * names the response type that a typed client deserializes. PerformBackup and PerformRestore
 * answer with a KeyAnswer whose string Key has the same name and type as the {Key} path parameter
 * of IsBackupFinished and IsRestoreFinished. Every answer class except GetBackupsAnswer carries a
 * ResponseStatus, which ServiceStack fills with error details when a handler throws.
 */
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.ServiceModel.Operations
{
	//----------------------------------------------
	// Request classes
	//----------------------------------------------
	[Route("/backups", "POST", Summary = "Perform a backup")]
	public class PerformBackup : IReturn<KeyAnswer> { }

	[Route("/recovery/isFinished", "GET", Summary = "Check if recovery finished")]
	public class IsRecoveryFinished : IReturn<FinishedProcessAnswer> { }

	[Route("/backups/isRunning", "GET", Summary = "Check if backup in progress")]
	public class IsBackupRunning : IReturn<IsRunningAnswer> { }

	[Route("/backups", "GET", Summary = "Get all backups")]
	public class GetAllBackups : IReturn<GetAllBackupsAnswer> { }

	[Route("/backups/finished/{Key}", "GET", Summary = "Check if backup process finished")]
	public class IsBackupFinished : IReturn<FinishedProcessAnswer>
	{
		/// <summary>
		/// Bound from the {Key} path segment, so a GET on /backups/finished/abc arrives with Key
		/// set to "abc".
		/// </summary>
		public string Key { get; set; }
	}

	[Route("/restore", "POST", Summary = "Perform a restore")]
	[Route("/restore/{FileToRestore}", "POST", Summary = "Perform a restore")]
	public class PerformRestore : IReturn<KeyAnswer>
	{
		/// <summary>
		/// Two routes map to this class: POST /restore leaves FileToRestore to come from the body
		/// or query string, or stay null, while POST /restore/{FileToRestore} fills it from the
		/// path.
		/// </summary>
		public string FileToRestore { get; set; }
	}

	[Route("/restore/isRunning", "GET", Summary = "Check if restore in progress")]
	public class IsRestoreRunning : IReturn<IsRunningAnswer> { }

	[Route("/restore/finished/{Key}", "GET", Summary = "Check if restore process finished")]
	public class IsRestoreFinished : IReturn<FinishedProcessAnswer>
	{
		public string Key { get; set; }
	}

    /// <summary>
    /// IReturn&lt;object&gt; fixes no typed response shape, so what is sent back for FileName is
    /// decided entirely by the handler.
    /// </summary>
    [Route("/backups/download/{FileName}", "GET", Summary = "Download backup file")]
    public class BackupDownload : IReturn<object>
    {
        public string FileName { get; set; }
    }

	/// <summary>
	/// Carries no properties, so nothing of the uploaded content is bound into this DTO.
	/// </summary>
	[Route("/backups/upload", "POST", Summary = "Upload backup file")]
	public class BackupUpload : IReturn<BackupUploadAnswer> {}

	//----------------------------------------------
	// Response classes
	//----------------------------------------------
	public class BackupUploadAnswer : IHasResponseStatus, INoChangeDb
	{
		public ResponseStatus ResponseStatus { get; set; }
		public bool Success { get; set; }
	}

	public class GetAllBackupsAnswer : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		/// <summary>
		/// Wraps GetBackupsAnswer, so the backup names and the folder path sit one level down,
		/// under Backups.
		/// </summary>
		public GetBackupsAnswer Backups { get; set; }
	}

	public class IsRunningAnswer : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		public bool IsRunning { get; set; }
	}

	public class KeyAnswer : IHasResponseStatus, INoChangeDb
	{
		public ResponseStatus ResponseStatus { get; set; }
		public string Key { get; set; }
	}

	public class FinishedProcessAnswer : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		public bool FinishedProcess { get; set; }
	}

	public class FinishedRecoveryAnswer : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		public bool IsFinished { get; set; }
		public bool Success { get; set; }
	}

	public class GetBackupsAnswer
	{
		/// <summary>
		/// No constructor initializes this list, so it is null unless the handler assigns one.
		/// </summary>
		public List<string> Backups { get; set; }
		public string BackupFolderPath { get; set; }
	}
}
