using System;
using Resto.Front.Api.ZenbeNo.MenuTransfer.Enums;

namespace Resto.Front.Api.ZenbeNo.MenuTransfer.Models
{
    /// <summary>
    /// Итог одной передачи меню и её причина
    /// </summary>
    public class MenuSendEventArgs : EventArgs
    {
        public bool success { get; set; }

        public MenuTransferReason reason { get; set; }
    }
}
