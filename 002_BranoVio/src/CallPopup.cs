namespace BranoVio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;

    public partial class CallPopup
    {
        private const double MarginBetweenPopups = 10;
        private bool _hasCloseStoryBoardCompleted;
        private static List<PopupPosition> _popupPositions;
        private static readonly object Locker = new object();

        /// <summary>
        /// Represents a window with a specific incoming call.
        /// </summary>
        public CallPopup()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Positions the popup in a row above each other.
        /// </summary>
        /// <param name="sender">
        /// The message box object.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void CallPopup_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Slots are shared by all popups through the static list; the lock keeps two popups
            // from taking the same free slot.
            lock (Locker)
            {
                if (_popupPositions == null)
                {
                    // Slots are computed once, from the screen and size of the first popup loaded;
                    // later popups reuse them even if their size or screen differ.
                    this.InitPopupPositions();
                }

                // Get the first position not in use by another popup.
                var firstAvailablePosition = _popupPositions.FirstOrDefault(x => !x.IsInUse);

                // We have more popups than is able to show on the screen. We close this one.
                if (firstAvailablePosition == null)
                {
                    // Setting the flag first lets this Close pass straight through OnClosing, so
                    // no hide animation runs for a popup that never got a slot.
                    this._hasCloseStoryBoardCompleted = true;
                    this.Close();
                    return;
                }

                // Marked in use inside the lock before it is released.
                firstAvailablePosition.IsInUse = true;
                this.Top = firstAvailablePosition.Top;
                this.Left = firstAvailablePosition.Left;

                // Release popup position when window is closed.
                this.Closed += (o, args) =>
                {
                    lock (Locker)
                    {
                        // Runs only after the hide animation finished and the close went through,
                        // so the slot stays taken while the popup is still fading out.
                        firstAvailablePosition.IsInUse = false;
                    }
                };
            }
        }

        /// <summary>
        /// Initializes the available positions.
        /// </summary>
        private void InitPopupPositions()
        {
            _popupPositions = new List<PopupPosition>();

            // Get the current screen.
            var currentScreen = Screen.FromHandle(new WindowInteropHelper(this).Handle);
            
            // Calculate how many positions we can have on the screen.
            int count = 0;
            while (true)
            {
                var initEmptyPosition = new PopupPosition
                {
                    IsInUse = false,
                    Top = currentScreen.WorkingArea.Bottom - this.ActualHeight - MarginBetweenPopups - count * (this.ActualHeight + MarginBetweenPopups),
                    Left = currentScreen.WorkingArea.Right - this.ActualWidth - MarginBetweenPopups
                };

                // Popup does not fit on screen.
                if (initEmptyPosition.Top < currentScreen.WorkingArea.Top)
                {
                    // A slot is rejected when its top would go above the working area. If no slot
                    // fits, the list stays empty and every popup closes at once.
                    break;
                }

                _popupPositions.Add(initEmptyPosition);
                count++;
            }
        }

        /// <summary>
        /// Handles the even when ther window is closing. Initilizes the close storyboard and stops the actual closing.
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void CallPopup_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // If the storyboard has not been completed yet. Stop the closing to give time for animations to finish.
            if (!this._hasCloseStoryBoardCompleted)
            {
                ((Storyboard)this.FindResource("HidePopupAnimation")).Begin();
                // Cancelling keeps the window open until HidePopupAnimation_OnCompleted calls
                // Close again with the flag set; without the flag that second Close would restart
                // the animation endlessly.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Closes the popup when the close animation is finished.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void HidePopupAnimation_OnCompleted(object sender, EventArgs e)
        {
            // Must be set before Close, otherwise OnClosing cancels again.
            this._hasCloseStoryBoardCompleted = true;
            this.Close();
        }

        /// <summary>
        /// The popup position.
        /// </summary>
        private class PopupPosition
        {
            /// <summary>
            /// Gets or sets the top.
            /// </summary>
            public double Top { get; set; }

            /// <summary>
            /// Gets or sets the left.
            /// </summary>
            public double Left { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether is in use.
            /// </summary>
            public bool IsInUse { get; set; }
        }
    }
}
