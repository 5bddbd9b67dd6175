using System.Collections.Generic;
using DevExpress.Xpf.Core;
using PellaRen.Common.Interfaces;
using PellaRen.Common.Models;
using WPF = System.Windows;

namespace PellaRen.Common.Services
{
    /// <summary>
    /// Shows message boxes once more then one message comes in. Allows for setting when the showing of 
    /// message boxes may resume.
    /// </summary>
    public class QueuedMessageBoxService : IMessageBoxService
    {
        #region FIELDS
        /// <summary>
        /// Messages are only queued until AllowShowing is set to true.
        /// </summary>
        private bool _allowShowing = false;
        #endregion

        #region PROPERTIES
        /// <summary>
        /// Gets or sets if the service can show the MessageBoxes at the current time.
        /// </summary>
        public bool AllowShowing
        {
            get
            {
                return this._allowShowing;
            }

            set
            {
                // Only a real change triggers a flush, so setting true again does not show
                // anything twice.
                if(this._allowShowing != value)
                {
                    this._allowShowing = value;

                    // Signal the queue to process all of the message boxes that are currently in the queue
                    // if appropriate.
                    this.SignalQueueFilled();
                }
            }
        }

        #endregion


        private Queue<MessageBoxInfo> _messageQueue = new Queue<MessageBoxInfo>();

        #region CONSTRUCTORS
        public QueuedMessageBoxService()
        {

        }

        #endregion

        #region METHODS
        /// <summary>
        /// Displays a MessageBox to the user and returns immediately if allowed, else queues it to be displayed when possible.
        /// </summary>
        /// <param name="title">The title of the MessageBox that should be displayed to the user.</param>
        /// <param name="content">The contents of the MessageBox that should be displayed to the user.</param>
        public void ShowMessage(string title, string content)
        {
            MessageBoxInfo messageBoxInfo = new MessageBoxInfo()
            {
                Title = title,
                Content = content
            };

            this.AddToQueue(messageBoxInfo);
        }

        /// <summary>
        /// Adds a the specified messageBox object to the queue.
        /// </summary>
        /// <param name="messageBoxInfo">The MessageBoxInfo object to add to the queue.</param>
        private void AddToQueue(MessageBoxInfo messageBoxInfo)
        {
            _messageQueue.Enqueue(messageBoxInfo);
            this.SignalQueueFilled();
        }

        /// <summary>
        /// Do anything neccesary to process a queue that has some messages in it.
        /// </summary>
        private void SignalQueueFilled()
        {
            // While showing is off, messages stay queued in arrival order.
            if(this.AllowShowing)
            {
                // Each box is modal and blocks until closed, so a message queued from a box that
                // is open is shown in this same loop.
                while(this._messageQueue.Count > 0)
                {
                    MessageBoxInfo messageBoxInfo = this._messageQueue.Dequeue();
                    // A queued custom window takes the place of the title and content text.
                    if(messageBoxInfo.Window == null)
                    {
                        DXMessageBox.Show(messageBoxInfo.Content, messageBoxInfo.Title);
                    }
                    else
                    {
                        messageBoxInfo.Window.ShowDialog();
                    }
                }
            }
        }

        public void ShowCustomMessageBox(WPF.Window window)
        {
            MessageBoxInfo messageBoxInfo = new MessageBoxInfo()
            {
                Window = window
            };
            AddToQueue(messageBoxInfo);
        }
        #endregion
    }
}
