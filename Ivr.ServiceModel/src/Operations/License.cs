/*
 * DTOs for reading license details, posting a new license string, and reading the serial number
 * and HaspID. GetLicenseInfoResponse groups a session part, a list of named parameters with
 * descriptions and values, and a HaspLicenseInfo text field. Of the request classes, only
 * SetLicense carries any data: the license string.
 */
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    /// <summary>
    /// The key, session and update details are all kept as strings.
    /// </summary>
    public class LicenseSessionDetails
    {
        #region Properties

        public string Key { get; set; }
        public string Session { get; set; }
        public string Update { get; set; }
        
        #endregion
    }
    /// <summary>
    /// One license parameter, given as a name, a description and a value, all kept as strings.
    /// </summary>
    public class LicenseParamsDetails
    {
        #region Properties

        public string Name{ get; set; }
        public string Description { get; set; }
        public string Value { get; set; }

        #endregion
    }

    public class GetLicenseInfoResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }
        
        public LicenseSessionDetails SessionInfo { get; set; }
        
        public List<LicenseParamsDetails> ParamsInfo { get; set; }

        public string HaspLicenseInfo { get; set; }

        #endregion

        #region Constructors

        public GetLicenseInfoResponse()
        {
            // ParamsInfo starts out empty, so a license with no parameters yields an empty list
            // rather than null.
            this.ParamsInfo = new List<LicenseParamsDetails>();
        }

        #endregion
    }

    public class GetSerialNumberResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public string SerialNumber { get; set; }

        public string HaspID { get; set; }

        #endregion 
    }
  
    public class SetLicenseResponse : IHasResponseStatus
    {

        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        #endregion

    }

    [Route("/license", "Get", Summary = "Get license information")]
    public class GetLicenseInfo : IReturn<GetLicenseInfoResponse>, IReturn
    {
    }

    [Route("/license", "POST", Summary = "Set license")]
    public class SetLicense : IReturn<SetLicenseResponse>, IReturn
    {
        /// <summary>
        /// The whole license travels as a single string.
        /// </summary>
        public string LicenseStr { get; set; }
    }

    [Route("/license/serialNumber", "Get", Summary = "Get serial number information")]
    public class GetSerialNumber : IReturn<GetSerialNumberResponse>, IReturn
    {
    }
}
