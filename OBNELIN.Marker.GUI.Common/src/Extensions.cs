/*
 * Small helpers for WPF and Prism dialogs: blocking on a task while the dispatcher keeps running,
 * reading the last job folder, and reading or adding dialog parameters.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Common
{
    public static class Extensions
    {
        public static void WaitWithPumping(this Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }
            // A nested dispatcher frame keeps UI messages flowing while waiting, so work the task
            // posts to this thread can still run.
            var nestedFrame = new DispatcherFrame();
            // The frame ends when the task finishes in any way, letting PushFrame return.
            task.ContinueWith(_ => nestedFrame.Continue = false);
            Dispatcher.PushFrame(nestedFrame);
            task.Wait();
        }

        public static string GetLastUsedJobPathIfExisting(this GuiConfiguration guiConfiguration)
        {
            // Falls back to an empty string when the configuration or path is null or the folder
            // is gone.
            return Directory.Exists(guiConfiguration?.LastUsedJobPath) ? guiConfiguration.LastUsedJobPath : "";
        }

        public static bool IsOk(this IDialogResult dialogResult)
        {
            // Only index 0 counts as OK; a missing parameter means not OK.
            return dialogResult.Parameters.TryGetValue("SelectedActionIndex", out int selectedActionIndex) && selectedActionIndex == 0;
        }

        public static T Get<T>(this IDialogResult dialogResult, string parameterName)
        {
            var isParameterPresent = dialogResult.Parameters.TryGetValue(parameterName, out T resultValue);

            if (isParameterPresent)
            {
                return resultValue;
            }

            throw new ArgumentException($"The parameter '{parameterName}' was not present in the dialog result.");
        }

        public static void Add<T>(this IDialogParameters dialogResult, Expression<Func<T>> property)
        {
            // Add(() => Name) stores Name's current value under the key "Name"; the body must be a
            // member access.
            dialogResult.Add(((MemberExpression) property.Body).Member.Name, property.Compile().Invoke());
        }
    }
}
