// Stand-in for the host program's SDK: the front's dialogs and printer, written from the plug-in's calls.
using System.Collections.Generic;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.UI
{
    /// <summary>Shows the front's popups and dialogs to the user.</summary>
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, string okButtonText = null);
        void ShowErrorPopup(string message);
        void ChangeProgressBarMessage(string message);
        /// <summary>Index of the chosen item, or -1 when cancelled.</summary>
        int ShowChooserPopup(string title, List<string> items);
        /// <summary>What was entered, scanned or swiped, or null when cancelled.</summary>
        InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum NumericInputMode { IntegerOnly }

    public class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
        public decimal MinDecimalValue { get; set; }
        public decimal MaxDecimalValue { get; set; }
        public bool EnableCardSlider { get; set; }
    }

    public abstract class InputDialogResult
    {
    }

    public class StringInputDialogResult : InputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }

    public class BarcodeInputDialogResult : InputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) => Barcode = barcode;
        public string Barcode { get; }
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;
        public string Track2 { get; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}
