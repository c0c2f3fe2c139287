/*
 * Holds one fixed record of a sync step, with its HTTP status, local error code, comment and
 * optional data, and formats it as a comma-separated trace line.
 */
using System;
using System.Net;
using Torvoza.Mobile.Application.EZCollector.Web;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public class SyncLogItem
    {
        public SyncStepEnum Step { get; }
        public HttpStatusCode HttpCode { get; }
        public SyncErrorEnum LocalErrorCode { get; }
        public String Comment { get; }
        public String Data { get; }

        public SyncLogItem(SyncStepEnum _Step, HttpStatusCode _HttpCode, SyncErrorEnum _LocalErrorCode, String _Comment, String _Data = "")
        {
            Step = _Step;
            HttpCode = _HttpCode;
            LocalErrorCode = _LocalErrorCode;
            Comment = _Comment;
            Data = _Data;
        }


        public String ToCSVTraceLine()
        {
            // The timestamp is taken when the line is formatted, not when the item was built.
            // Fields are joined as they are, and Data adds a final column only when it is not
            // blank.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff")
                 + "," + Comment
                 + "," + Enum.GetName(typeof(SyncStepEnum), Step)
                 + "," + HttpCode.ToString()
                 + "," + LocalErrorCode.ToString()
                 + (String.IsNullOrWhiteSpace(Data) ? "" : "," + Data);
        }

        public Boolean IsSuccess()
        {
            // Only 200 OK counts as success; any other 2xx status does not.
            return HttpCode == HttpStatusCode.OK;
        }

        public Boolean IsAccessDenied()
        {
            return HttpCode == HttpStatusCode.Unauthorized;
        }
    }
}
