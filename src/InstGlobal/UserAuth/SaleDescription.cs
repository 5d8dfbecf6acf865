/*
 * One purchase by the user: its limits on machines, activations and removals, and the machines
 * already bound to it.
 */
using System;
using System.Collections.Generic;

namespace InstGlobal.UserAuth
{
    /// <summary>
    /// Описание продажи
    /// </summary>
    public class SaleDescription
    {
        public string Id { get; set; }

        public string ProductPackName { get; set; }

        public DateTime SaleDate { get; set; }

        public int HardwareLimit { get; set; }

        public int ActivatedLimit { get; set; }

        public int CountOfAvailableRemovals { get; set; }

        /// <summary>
        /// This list is created empty and has no setter, so it is never null; callers add machines
        /// to it instead of replacing it.
        /// </summary>
        public List<HardwareDescription> HardwareList { get; } = new List<HardwareDescription>();

        public string SaleProductMainId { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// When false, SetHardwareActivateStatus reports success with ErrCode.None, even against a
        /// server that refuses every call.
        /// </summary>
        public bool NeedActivate { get; set; }
    }
}
