/*
 * Branding data for the portal UI, read from JSON through the attribute names, with a built-in
 * fallback. GenerateDefaultTheme fills only the footer links and a packaged logo and leaves
 * ThemeName null, so the default theme fails isValid.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AppStream.Api.Model
{  
    public class Theme
    {        
        [JsonProperty("themeName")]
        public string ThemeName { get; set; }

        [JsonProperty("titleText")]
        public string TitleText { get; set; }

        /// <summary>
        /// FooterLinks and StylingProperty are public fields, not properties; Newtonsoft.Json maps
        /// them through the same attribute.
        /// </summary>
        [JsonProperty("footerLinks")]
        public List<FooterLink> FooterLinks;

        [JsonProperty("favIconURL")]
        public string FavIconURL { get; set; }

        [JsonProperty("organizationLogoURL")]
        public string OrganizationLogoURL { get; set; }
        
        [JsonProperty("stylingName")]
        public string StylingName { get; set; }

        [JsonProperty("stylingProperty")]
        public StylingProperty StylingProperty;

        /// <summary>
        /// Generates the default theme.
        /// </summary>
        /// <returns>default theme</returns>
        public static Theme GenerateDefaultTheme()
        {
            var theme = new Theme();
            var serviceTerms = new FooterLink { DisplayName = "Vendor Service Terms", Url = "https://vendor.example/service-terms/" };
            var learnMore = new FooterLink { DisplayName = "Learn More", Url = "https://vendor.example/streaming/" };

            var footerLinks = new List<FooterLink> { learnMore, serviceTerms };
            theme.FooterLinks = footerLinks;
            // A WPF pack URI that points at an image resource inside the application assembly.
            theme.OrganizationLogoURL = "pack://application:,,,/Resources/wsapplications-banner.png";
            return theme;
        }

        /// <summary>
        /// Validates the theme.
        /// </summary>
        public bool isValid()
        {
            // A theme is valid only when both OrganizationLogoURL and ThemeName contain
            // non-whitespace text; no other field is checked.
            if (string.IsNullOrWhiteSpace(OrganizationLogoURL))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(ThemeName))
            {
                return false;
            }

            return true;
        }
    }
}
