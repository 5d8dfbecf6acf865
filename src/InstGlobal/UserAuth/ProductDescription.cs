/*
 * Data for one product: the Utils registry readers fill it, and GetAvailableSales and GetLicenses
 * take it as the product asked about.
 */
using System;

namespace InstGlobal.UserAuth
{
    /// <summary>
    /// Описание продукта
    /// </summary>
    public class ProductDescription
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string TypeID { get; set; }

        /// <summary>
        /// The registry keeps this as the text of DateTime.ToBinary, and the tests read it back as
        /// the same date.
        /// </summary>
        public DateTime BuildDate { get; set; }

        public string BuildId { get; set; }

        public string Version { get; set; }

        public string Locale { get; set; }

        public string Manufacturer { get; set; }

        public string RegistryPath { get; set; }

        public string InstallDir { get; set; }

        public bool OldInstallStyle { get; set; }
    }
}
