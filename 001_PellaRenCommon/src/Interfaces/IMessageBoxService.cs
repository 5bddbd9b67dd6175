/*
 * A message box contract: show a title-and-content message or a custom Window, plus an
 * AllowShowing flag.
 */
using System.Windows;

namespace PellaRen.Common.Interfaces
{
    public interface IMessageBoxService
    {
        bool AllowShowing { get; set; }
        void ShowMessage(string title, string content);
        void ShowCustomMessageBox(Window window);
    }
}
