/*
 * Wraps a list of sessions and renders them for logs by joining each session's ToLoggableString
 * output with commas.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace AppStream.Api.Model
{
    public class GetSessionsModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GetSessionsModel));

        public List<UserSessionModel> Sessions { get; set; }

        /// <summary>
        /// Any exception, including one from a null Sessions list or a null entry, is logged as a
        /// warning and yields "-"; an empty list yields an empty string.
        /// </summary>
        public string ToLoggableString()
        {
            try
            {
                var result = new List<string>();
                foreach (var session in Sessions)
                {
                    result.Add(session.ToLoggableString());
                }

                return string.Join(",", result);
            }
            catch (Exception e)
            {
                Log.Warn($"Error while turning {nameof(GetSessionsModel)} to a string", e);
                return "-";
            }
        }
    }
}
