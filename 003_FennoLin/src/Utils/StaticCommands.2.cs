/*
 * Shared commands that take a ScrollViewer as their parameter and scroll it by a fifth of its
 * scrollable height, clamped at the top and bottom. Each command is created on first read of its
 * property and reused afterwards. CanExecute always returns true, and a null parameter is ignored.
 */
using Prism.Commands;
using System.Windows.Controls;

namespace FennoLin.Utils
{
    public static class StaticCommands
    {
        private static System.Windows.Input.ICommand scrollDownCommand;

        public static System.Windows.Input.ICommand SrollViewerScrollDownCommand
        {
            get
            {
                if (scrollDownCommand == null)
                {
                    scrollDownCommand = new DelegateCommand<ScrollViewer>(ExecuteSrollViewerScrollDown, CanExecuteSrollViewerScrollDown);
                }

                return scrollDownCommand;
            }
        }



        private static void ExecuteSrollViewerScrollDown(ScrollViewer param)
        {
            if (param == null)
            {
                return;
            }

            // Does nothing when already at or past the bottom.
            if (param.ScrollableHeight > param.VerticalOffset)
            {
                // Example: ScrollableHeight 500 and offset 450 give 450 + 100 = 550, which is
                // clamped to 500 below.
                double scrollHeight = param.VerticalOffset + (param.ScrollableHeight * 0.2);

                if (scrollHeight > param.ScrollableHeight)
                {
                    scrollHeight = param.ScrollableHeight;
                }
                param.ScrollToVerticalOffset(scrollHeight);
            }
        }

        private static bool CanExecuteSrollViewerScrollDown(ScrollViewer param)
        {
            return true;
        }


        private static System.Windows.Input.ICommand scrollUpCommand;
        public static System.Windows.Input.ICommand SrollViewerScrollUpCommand
        {
            get
            {
                if (scrollUpCommand == null)
                {
                    scrollUpCommand = new DelegateCommand<ScrollViewer>(ExecuteSrollViewerScrollUpCommand, CanExecuteSrollViewerScrollUpCommand);
                }

                return scrollUpCommand;
            }
        }

        private static void ExecuteSrollViewerScrollUpCommand(ScrollViewer param)
        {
            if (param == null)
            {
                return;
            }

            // Does nothing when already at the top.
            if (param.VerticalOffset > 0)
            {
                // Example: ScrollableHeight 500 and offset 60 give 60 - 100 = -40, which is
                // clamped to 0 below.
                double scrollHeight = param.VerticalOffset - (param.ScrollableHeight * 0.2);

                if (scrollHeight < 0)
                {
                    scrollHeight = 0;
                }

                param.ScrollToVerticalOffset(scrollHeight);
            }

        }

        private static bool CanExecuteSrollViewerScrollUpCommand(ScrollViewer param)
        {
            return true;
        }
    }
}
