namespace Zenvera.SharePoint.Common.PID
{
    /// <summary>
    /// Why a licence is not valid. None means no reason was found; the licensing page treats
    /// NoPIDDataPresent (900) as "no licence installed yet".
    /// </summary>
    public enum LicenceErrorCodes
    {
        None = 0,
        NoPIDDataPresent = 900,
        PIDGuidMissing = 901,
        PIDMissing = 902,
        PIDGuidMissmatch = 903,
        PIDGuidMissmatch2 = 904,
        NotForThisFarm = 905,
        AlreadyInstalled = 906,
        Expired = 907,
        PIDUsersMissmatch = 908,
        PIDDecryptionError = 909,
        UsersLicenceNotRequired = 910
    }
}
