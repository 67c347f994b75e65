/*
 * Provides two shared commands that scroll the ScrollViewer passed as the command parameter up or
 * down by a fifth of its scrollable height. Each command is created on first access and then
 * reused by every binding.
 */
using Prism.Commands;
using System.Windows.Controls;
using System.Windows.Input;

namespace FennoLin.Utils
{
    public static class StaticCommands
    {
        /// <summary>
        /// Created on the first read of the property; every later read returns this same instance.
        /// </summary>
        private static ICommand scrollDownCommand;
        public static ICommand SrollViewerScrollDownCommand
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
                return;

            // Steps down by 20% of ScrollableHeight, clamped at the end. With ScrollableHeight
            // 1000 and offset 900, the target 1100 becomes 1000; at the end nothing happens.
            if (param.ScrollableHeight > param.VerticalOffset)
            {
                var target = param.VerticalOffset + param.ScrollableHeight * 0.2;
                if (target > param.ScrollableHeight)
                    target = param.ScrollableHeight;
                param.ScrollToVerticalOffset(target);
            }
        }
        private static bool CanExecuteSrollViewerScrollDown(ScrollViewer param)
        {
            return true;
        }

        private static ICommand scrollUpCommand;
        public static ICommand SrollViewerScrollUpCommand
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
                return;

            if (param.VerticalOffset > 0)
            {
                // Mirrors scrolling down but is clamped at the top: offset 150 with
                // ScrollableHeight 1000 gives -50, which becomes 0.
                var target = param.VerticalOffset - param.ScrollableHeight * 0.2;
                if (target < 0)
                    target = 0;
                param.ScrollToVerticalOffset(target);
            }
        }
        private static bool CanExecuteSrollViewerScrollUpCommand(ScrollViewer param)
        {
            return true;
        }
    }
}
