/*
 * Checks downloaded installers before use. It offers a signature trust check (retried under
 * impersonation, with a fallback to an extra certificate thumbprint list), a SHA-256 checksum
 * comparison against the expected value in the app information, and an install detection hook.
 * Every method reports failure as false, and GetTrustStatus also logs and swallows any exception.
 */
using Common.telrevex_util;
using CertificateValidation = Evritra.CertificateValidation;
using System.Globalization;
using System.IO;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using Telrevex.DataTypes;
using Telrevex.Util;
using Tvsu.Environment;

namespace Evritra.Vantage.SystemUpdateAddin.GeneralService
{
    public class ValidationTool
    {
        /// <summary>
        /// Returns true only when the file ends with Trust status. bThirdPartyInstaller is set to
        /// true only on a DonotTrust result and is never reset here, so it otherwise keeps the
        /// value passed in.
        /// </summary>
        public static bool GetTrustStatus(string fileName, ref bool bThirdPartyInstaller)
        {
            bool bRet = false;
            try
            {
                CertificateValidation.TrustStatus trustStatus = CertificateValidation.FileValidator.GetTrustStatus(fileName);

                // get trust status with impersonation
                if (trustStatus == CertificateValidation.TrustStatus.AccessDenied)
                {
                    // An access-denied result is retried once as the logged-on user; each
                    // impersonation delegate is optional and is skipped when unset.
                    if (DllImportWrapper.StartImpersonateLoggedOnUserFunc != null)
                    {
                        DllImportWrapper.StartImpersonateLoggedOnUserFunc();
                    }

                    trustStatus = CertificateValidation.FileValidator.GetTrustStatus(fileName);

                    if (DllImportWrapper.StopImpersonateLoggedOnUserFunc != null)
                    {
                        DllImportWrapper.StopImpersonateLoggedOnUserFunc();
                    }
                }

                // Any status other than Trust or DonotTrust leaves the result false and the
                // third-party flag untouched.
                if (trustStatus == CertificateValidation.TrustStatus.Trust)
                {
                    bRet = true;
                }
                else if (trustStatus == CertificateValidation.TrustStatus.DonotTrust)
                {
                    // DonotTrust marks the file as a third-party installer and gives it a second
                    // chance against additional thumbprints fetched into a temporary cache folder.
                    bThirdPartyInstaller = true;
                    string downloadCacheTempDir = EnvironmentManager.GetAppDataFolder() + "CertCache";
                    if (!Directory.Exists(downloadCacheTempDir))
                    {
                        Directory.CreateDirectory(downloadCacheTempDir);
                    }
                    if (CertificateValidation.FileValidator.FetchAdditionalThumbPrint(downloadCacheTempDir))
                    {
                        // Re-checks the file against the newly fetched thumbprints, with the same
                        // access-denied impersonation retry as the first check.
                        trustStatus = CertificateValidation.FileValidator.GetTrustStatus(fileName);

                        // get trust status with impersonation
                        if (trustStatus == CertificateValidation.TrustStatus.AccessDenied)
                        {
                            if (DllImportWrapper.StartImpersonateLoggedOnUserFunc != null)
                            {
                                DllImportWrapper.StartImpersonateLoggedOnUserFunc();
                            }

                            trustStatus = CertificateValidation.FileValidator.GetTrustStatus(fileName);

                            if (DllImportWrapper.StopImpersonateLoggedOnUserFunc != null)
                            {
                                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
                            }
                        }

                        if (trustStatus == CertificateValidation.TrustStatus.Trust)
                        {
                            bRet = true;
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Error("Validating " + fileName + " signature failed, can't download third party certificate whitelist");
                    }
                    // The cache folder and its contents are removed after this branch, whether or
                    // not the thumbprint fetch succeeded.
                    Directory.Delete(downloadCacheTempDir, true);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Validating " + fileName + " signature got exception. " + e.Message);
            }

            return bRet;
        }

        public static bool VerifyCheckSum(AppInformation info, string fileName, bool checkSumOptional)
        {
            bool bRet = false;

            if (!string.IsNullOrEmpty(info.CheckSum))
            {

                if (VerifyHash(fileName, info.CheckSum))
                {
                    bRet = true;
                }
                else
                {
                    LogUtil.Logger.Warn("The " + fileName + "'s checksum does not match.");
                }
            }
            else
            {
                LogUtil.Logger.Warn("The " + fileName + "'s checksum is empty. check sum is " + (checkSumOptional ? "optional" : "not optional"));
                // With no expected checksum, the result is simply the checkSumOptional flag: true
                // skips the check and false fails it.
                bRet = checkSumOptional;    // If checksum is optional
            }
            return bRet;
        }

        public static bool DetectInstall(DetectInstallType detection)
        {
            bool bRet = false;

            // A null detection, or an Item that does not implement IValidationMethod, counts as
            // not installed.
            if (detection == null)
            {
                return bRet;
            }
            else if (detection.Item is IValidationMethod)
            {
                return (bRet = (detection.Item as IValidationMethod).Validate());
            }
            return bRet;
        }

        public static bool VerifyHash(string filename, string appInfoSHA256Hash)
        {
            // The comparison ignores case and trims only the expected hash. A null expected hash
            // would throw, which VerifyCheckSum prevents by testing for empty first.
            return string.Compare(CrcGenerator.GetSHA256Hash(filename), appInfoSHA256Hash.Trim(), ignoreCase: true, CultureInfo.InvariantCulture) == 0;
        }
    }
}
