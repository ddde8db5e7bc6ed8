/*
 * Stores the IDs of shown toasts as a JSON array of strings in a notif_history file under the
 * shared data folder. Lookups ignore case. The class takes no lock of its own; ToastScheduler
 * calls it while holding a named mutex.
 */
using System.Linq;
using Windows.Data.Json;
using System;

namespace GaldaBex.Toasts
{
    class ToastHistory : IToastHistory
    {
        private IAppContext _appCtx;
        private Boundaries.IFilesystem _filesystem;

        private string NotificationHistoryFile => _appCtx.SharedDataFolderPath + "/notif_history";

        public ToastHistory(IAppContext appCtx, Boundaries.IFilesystem filesystem)
        {
            _appCtx = appCtx;
            _filesystem = filesystem;
        }

        public void RememberShown(string toastId)
        {
            // Content that does not parse as a JSON array starts a fresh list, and the write below
            // then replaces that content.
            if (!JsonArray.TryParse(_filesystem.ReadAllText(NotificationHistoryFile), out JsonArray toastHistory))
                toastHistory = new JsonArray();

            // Non-string entries are skipped when checking for the ID, but they are kept when the
            // array is written back.
            var toastIds = from jv in toastHistory where jv.ValueType == JsonValueType.String select jv.GetString();
            if (toastIds.Any(tid => tid.Equals(toastId, StringComparison.OrdinalIgnoreCase)))
                return;

            toastHistory.Add(JsonValue.CreateStringValue(toastId));
            _filesystem.WriteAllText(NotificationHistoryFile, toastHistory.Stringify());
        }

        public bool HasShown(string toastId)
        {
            if (!JsonArray.TryParse(_filesystem.ReadAllText(NotificationHistoryFile), out JsonArray toastHistory))
                return false;

            var toastIds = from jv in toastHistory where jv.ValueType == JsonValueType.String select jv.GetString();
            return toastIds.Any(s => s.Equals(toastId, comparisonType: StringComparison.OrdinalIgnoreCase));
        }
    }
}
