/*
 * Plain data for one machine tied to a sale; SaleDescription.HardwareList holds these, and
 * Base64FileContent carries the hardware file as text.
 */
using System;

namespace InstGlobal.UserAuth
{
    /// <summary>
    /// Описание харда
    /// </summary>
    public class HardwareDescription
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public DateTime UsageDate { get; set; }

        public bool IsActivated { get; set; }

        public string Base64FileContent { get; set; }
    }
}
