// Stand-in for the host program's SDK: the in-memory front's popups and dialogs, written from the plug-in's calls.
using System.Collections.Generic;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    /// <summary>
    /// Records what is shown. Choosers and input dialogs take the next value of Answers (an int index,
    /// or an InputDialogResult); with none queued the user cancels (-1 or null).
    /// </summary>
    public class ViewManager : IViewManager
    {
        public readonly List<(string Title, string Message)> Popups = new List<(string, string)>();
        public readonly List<string> ErrorPopups = new List<string>();
        public readonly List<string> ProgressMessages = new List<string>();
        public readonly List<(string Title, List<string> Items)> Choosers = new List<(string, List<string>)>();
        public readonly Queue<object> Answers = new Queue<object>();

        public void ShowOkPopup(string title, string message, string okButtonText = null) => Popups.Add((title, message));

        public void ShowErrorPopup(string message) => ErrorPopups.Add(message);

        public void ChangeProgressBarMessage(string message) => ProgressMessages.Add(message);

        public int ShowChooserPopup(string title, List<string> items)
        {
            Choosers.Add((title, items));
            return Answers.Count > 0 ? (int)Answers.Dequeue() : -1;
        }

        public InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings) =>
            Answers.Count > 0 ? (InputDialogResult)Answers.Dequeue() : null;
    }
}
