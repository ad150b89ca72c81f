/*
 * Describes a connected Apple device and builds display strings from its product code and device
 * name, using the catalog's friendly model name or a generic iPhone name when the catalog returns
 * nothing usable.
 */
namespace MediaBridge.Models
{
    public sealed record AppleDeviceInfo(string Udid, string ProductType, string DeviceName)
    {
        public string ModelName
        {
            get
            {
                string friendlyModelName = AppleProductCatalog.GetFriendlyModelName(ProductType);
                return string.IsNullOrWhiteSpace(friendlyModelName) ? "Apple iPhone" : friendlyModelName;
            }
        }

        public string DisplayName
        {
            get
            {
                // The model is shown alone when the device name is blank or equals the model name
                // ignoring case, so the same text never appears twice on either side of the dash.
                if (string.IsNullOrWhiteSpace(DeviceName) || DeviceName.Equals(ModelName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return ModelName;
                }

                return $"{ModelName} — {DeviceName}";
            }
        }

        public string Details => Localization.LocalizationService.Format("DeviceConnected", ModelName);

        /// <summary>
        /// A blank product code is replaced by a localized unknown-code text before formatting.
        /// </summary>
        public string TechnicalDetails =>
            Localization.LocalizationService.Format(
                "DeviceTechnicalDetails",
                string.IsNullOrWhiteSpace(ProductType) ? Localization.LocalizationService.Get("ModelCodeUnknown") : ProductType);
    }
}
