/*
 * Parameters for a message box: text, up to three button labels, close-button visibility,
 * right-to-left layout, company branding, accessibility names, and auto-close and do-not-disturb
 * behaviour. Only JSON names are given, so any XML form would fall back to property names.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace SUMessageBox
{
    public sealed class SUMessageBoxRequest : Serialization<SUMessageBoxRequest>
    {
        /// <summary>
        /// Text fields start empty so unset values serialize as "". CompanyName and CompanyLogoName
        /// start as null instead, meaning no branding is set.
        /// </summary>
        public SUMessageBoxRequest()
        {
            Title = string.Empty;
            Message = string.Empty;
            PrimaryButton = string.Empty;
            SecondaryButton = string.Empty;
            ThirdButton = string.Empty;
            // The close button is shown and the box auto-closes unless the caller turns these off.
            IsCloseBtnVisible = true;
            RightToLeft = false;
            Warning = string.Empty;
            CompanyName = null;
            CompanyLogoName = null;
            AccCloseName = string.Empty;
            AccCompanyLogoName = string.Empty;
            CancelInDND = false;
            AutoClose = true;
        }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
        
        [JsonProperty("warning")]
        public string Warning { get; set; }

        [JsonProperty("primaryButton")]
        public string PrimaryButton { get; set; }

        [JsonProperty("secondaryButton")]
        public string SecondaryButton { get; set; }

        [JsonProperty("thirdButton")]
        public string ThirdButton { get; set; }

        [JsonProperty("isCloseBtnVisible")]
        public bool IsCloseBtnVisible { get; set; }

        [JsonProperty("rightToLeft")]
        public bool RightToLeft { get; set; }

        [JsonProperty("companyName")]
        public string CompanyName { get; set; }

        [JsonProperty("companyLogoName")]
        public string CompanyLogoName { get; set; }

        [JsonProperty("accCloseName")]
        public string AccCloseName { get; set; }

        [JsonProperty("accCompanyLogoName")]
        public string AccCompanyLogoName { get; set; }

        /// <summary>
        /// CancelInDND defaults to false, so a caller must set it to true to opt in.
        /// </summary>
        [JsonProperty("cancelInDND")]
        public bool CancelInDND { get; set; }

        [JsonProperty("autoClose")]
        public bool AutoClose { get; set; }
    }
}
