/*
 * Declares ServiceStack DTOs that expose configuration: metadata dictionaries for config values,
 * actions and session variables, the system and IVR global settings, and the backup directory path
 * and location. The read responses create their collections in their constructors, so an answer
 * with no entries serializes as empty rather than null. System settings travel as ConfigItem, with
 * the value as a string next to a type name, while IVR global settings travel as ConfigTriple with
 * a ConfigValueObject value. The PUT requests mirror these two shapes, and every response carries
 * a ResponseStatus for error details.
 */
using Ivr.Common.IvrConfig;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using System;
using System.Collections.Generic;

namespace Ivr.ServiceModel.Operations
{
	//----------------------------------------------
	// Response classes
	//----------------------------------------------
	public class GetConfigValuesMetadataResponse : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		public Dictionary<string, IvrConfigValueMetadata> ConfigValueMetadata { get; set; }

		public GetConfigValuesMetadataResponse()
		{
			this.ConfigValueMetadata = new Dictionary<string, IvrConfigValueMetadata>();
		}
	}

	public class GetActionsMetadataResponse : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		/// <summary>
		/// Unlike the other two metadata responses, this dictionary is keyed by IvrActions values
		/// instead of string names.
		/// </summary>
		public Dictionary<IvrActions, IvrNodeConfigMetadata> ActionMetadata { get; set; }

		public GetActionsMetadataResponse()
		{
			this.ActionMetadata = new Dictionary<IvrActions, IvrNodeConfigMetadata>();
		}
	}

	public class GetSessionMetadataResponse : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		public Dictionary<string, SessionVarsMetadata> SessionMetadata { get; set; }

		public GetSessionMetadataResponse()
		{
			this.SessionMetadata = new Dictionary<string, SessionVarsMetadata>();
		}
	}

	public class GetConfigResponse : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		public List<ConfigItem> ConfigItems { get; set; }

		public GetConfigResponse() 
		{
			this.ConfigItems = new List<ConfigItem>(); 
		}
	}

	public class GetIvrGlobalConfigResponse : IHasResponseStatus
	{
		public ResponseStatus ResponseStatus { get; set; }
		public List<ConfigTriple> ConfigTriples { get; set; }

		public GetIvrGlobalConfigResponse() 
		{
			this.ConfigTriples = new List<ConfigTriple>(); 
		}
	}

	public class SetConfigValueResponse : IHasResponseStatus, INoChangeDb
	{
		/// <summary>
		/// Holds nothing but ResponseStatus, so a set request can report success only by returning
		/// without an error status.
		/// </summary>
		public ResponseStatus ResponseStatus { get; set; }
	}

	//----------------------------------------------
	// ResponseObjects
	//----------------------------------------------
	public class ConfigTriple
	{
		public string Name { get; set; }
		/// <summary>
		/// Unlike ConfigItem, the value here is a ConfigValueObject rather than a string, and there
		/// is no separate type field.
		/// </summary>
		public ConfigValueObject Value { get; set; }
	}

	/// <summary>
	/// Value travels as text and Type names its kind, so a client needs both fields to interpret a
	/// setting.
	/// </summary>
	public class ConfigItem 
	{
		public string Name { get; set; }
		public string Type { get; set; }
		public string Value { get; set; }
	}

	//----------------------------------------------
	// Request classes
	//----------------------------------------------
	[Route("/configs/ConfigValuesMetadata", "GET", Summary = "Get ConfigValueMetadata dictionary")]
	public class GetConfigValuesMetadata : IReturn<GetConfigValuesMetadataResponse>
	{}

	[Route("/configs/ActionsMetadata", "GET", Summary = "Get ActionMetadata dictionary")]
	public class GetActionsMetadata : IReturn<GetActionsMetadataResponse>
	{ }

	[Route("/configs/SessionMetadata", "GET", Summary = "Get SessionMetadata dictionary")]
	public class GetSessionMetadata : IReturn<GetSessionMetadataResponse>
	{ }

	[Route("/configs/SystemConfig", "GET", Summary = "Get all system config triples (type,name,value)")]
	public class GetSystemConfig : IReturn<GetConfigResponse> { }

	[Route("/configs/IvrGlobalConfig", "GET", Summary = "Get all Ivr global config triples (type,name,value)")]
	public class GetIvrGlobalConfig : IReturn<GetIvrGlobalConfigResponse> { }

	/// <summary>
	/// Returns the general GetConfigResponse, so the path arrives as a ConfigItem inside
	/// ConfigItems, not as a bare string.
	/// </summary>
	[Route("/configs/BackupDirPath", "GET", Summary = "Get backup dir path")]
	public class GetBackupDirPathConfigValue : IReturn<GetConfigResponse>
	{ }

	/// <summary>
	/// GET and PUT share /configs/SystemConfig, and the verb selects GetSystemConfig or this class;
	/// Name and Value are plain strings, matching ConfigItem.
	/// </summary>
	[Route("/configs/SystemConfig", "Put", Summary = "Set value to system config")]
	public class SetSystemConfigValue : IReturn<SetConfigValueResponse>
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}

	[Route("/configs/BackupLocation", "Put", Summary = "Set value to backup location path")]
	public class SetBackupLocation : IReturn<SetConfigValueResponse>
	{
		/// <summary>
		/// Only a Value is sent, because the route itself names the setting, unlike
		/// SetSystemConfigValue, which also takes a Name.
		/// </summary>
		public string Value { get; set; }
	}

	[Route("/configs/IvrGlobalConfig", "Put", Summary = "Set value to Ivr global config")]
	public class SetIvrGlobalConfigValue : IReturn<SetConfigValueResponse>
	{
		public string Name { get; set; }
		/// <summary>
		/// Uses ConfigValueObject, the same type GetIvrGlobalConfig returns inside ConfigTriple, so
		/// a value that was read can be sent back in the same shape.
		/// </summary>
		public ConfigValueObject Value { get; set; }
	}
}
