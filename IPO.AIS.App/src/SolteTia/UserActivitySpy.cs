/*
 * Records the current user's presence in IPO_USER_ACTIVITIES and reports whether the user flagged
 * VAIS is online. DoLogging starts a background loop that, every 7 seconds, upserts the current
 * user's LastActivity row and then raises OnAnyoneSendsInAis with that user's status. When the
 * current user changes, the previous user's rows are deleted first. A user counts as online when
 * the stored timestamp is under 15 seconds older than the local clock. StopLogging cancels the
 * loop through the shared token source and deletes the current user's rows.
 */
using System;
using System.Data.Entity;
using System.Linq;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace SolteTia
{
    public static class UserActivitySpy
    {
        /// <summary>
        /// A user counts as online if their last heartbeat is under 15 seconds old; the heartbeat
        /// loop waits half of that.
        /// </summary>
        public const int UserInactiveTimeInSeconds = 15;

        /// <summary>
        /// Created once in the static constructor and never replaced. After StopLogging, the token
        /// stays cancelled, so a later DoLogging loop runs one heartbeat and exits after its first
        /// one-second sleep.
        /// </summary>
        private static CancellationTokenSource _tokenSource;
        /// <summary>
        /// The user id that the loop last wrote for. Each heartbeat compares it with the current
        /// user to detect a switch.
        /// </summary>
        private static int _lastUserId;

        /// <summary>
        /// The argument is null when no user has VAIS set. Otherwise it is "1:" plus the user's FIO
        /// when that user is online and an AIS URL is configured, and "0:" plus the FIO in every
        /// other case.
        /// </summary>
        internal static event EventHandler<string> OnAnyoneSendsInAis;

        static UserActivitySpy()
        {
            _tokenSource = new CancellationTokenSource();
        }

        public static void DoLogging()
        {
            // Capturing the id before the loop starts keeps the first UpdateActivity from treating
            // the current user as a switch and clearing that user's rows.
            _lastUserId = DatabaseLogic.CurrentUserId;
            Task.Run(() => DoWork(_tokenSource.Token));
        }

        public static void StopLogging()
        {
            _tokenSource.Cancel();
            ClearActivity(DatabaseLogic.CurrentUserId);
        }

        /// <summary>
        /// Only the first row for the user is checked. No row means offline.
        /// </summary>
        public static bool IsUserOnline(IPOContext db, int userId)
        {
            if (db == null) throw new ArgumentNullException(nameof(db), "Параметр не должен быть null");
            bool ans = false;
            var activity = db.IPO_USER_ACTIVITIES.FirstOrDefault(x => x.UserId == userId);
            if (activity != null) ans = IsOnlineInternal(activity.LastActivity);
            return ans;
        }

        /// <summary>
        /// Rows written from this machine are excluded by comparing Host with the local machine
        /// name, so an online user counts here only if another host has a recent row.
        /// </summary>
        public static bool IsUserOnlineOnAnotherHost(IPOContext db, int userId)
        {
            if (db == null) throw new ArgumentNullException(nameof(db), "Параметр не должен быть null");
            bool ans = false;
            var activity = db.IPO_USER_ACTIVITIES.FirstOrDefault(x => x.UserId == userId && x.Host != Environment.MachineName);
            if (activity != null) ans = IsOnlineInternal(activity.LastActivity);
            return ans;
        }

        /// <summary>
        /// Same check as the overload above, but in its own short-lived context.
        /// </summary>
        public static bool IsUserOnline(int userId)
        {
            bool ans = false;
            using (IPOContextA db = new IPOContextA())
            {
                var activity = db.IPO_USER_ACTIVITIES.FirstOrDefault(x => x.UserId == userId);
                if (activity != null) ans = IsOnlineInternal(activity.LastActivity);
            }

            return ans;
        }

        /// <summary>
        /// Uses the local clock on both sides. A heartbeat 14 s old counts as online and one 15 s
        /// old does not. A timestamp in the future gives a negative difference and counts as
        /// online.
        /// </summary>
        static bool IsOnlineInternal(DateTime lastActivityTs)
        {
            var diff = DateTime.Now - lastActivityTs;
            var ans =  diff.TotalSeconds < UserInactiveTimeInSeconds;
            return ans;
        }

        /// <summary>
        /// 15 / 2 is 7 with integer division, so each pass sleeps seven one-second steps between
        /// heartbeats. Cancellation is checked after every step, so the loop exits within about a
        /// second, but only during the sleep phase.
        /// </summary>
        private static void DoWork(CancellationToken token)
        {
            var iter = 0;
            while (true)
            {
                UpdateActivity();

                GetAisWorker();

                while (iter < UserInactiveTimeInSeconds / 2)
                {
                    iter++;
                    Thread.Sleep(1000);
                    if (token.IsCancellationRequested)
                        return;
                }
                iter = 0;
            }
        }

        private static void UpdateActivity()
        {
            // No heartbeat is written before a connection string exists and a user with a login is
            // signed in.
            if (string.IsNullOrEmpty(AppVariables.ActualConnStr)) return;
            if (DatabaseLogic.CurrentUser?.Login == null) return;

            // On a user switch, the old user's rows are removed right away instead of waiting for
            // them to go stale after 15 seconds.
            if (_lastUserId != DatabaseLogic.CurrentUserId)
            {
                ClearActivity(_lastUserId);
                _lastUserId = DatabaseLogic.CurrentUserId;
            }

            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    var activity = db.IPO_USER_ACTIVITIES.FirstOrDefault(x => x.UserId == DatabaseLogic.CurrentUserId);
                    // Login and Host are set only when the row is created. An existing row keeps
                    // its stored Host and gets only a new timestamp.
                    if (activity == null)
                    {
                        activity = new IPO_USER_ACTIVITY();
                        activity.UserId = DatabaseLogic.CurrentUserId;
                        activity.UserLogin = DatabaseLogic.CurrentUser.Login;
                        activity.Host = Environment.MachineName;
                        db.IPO_USER_ACTIVITIES.Add(activity);
                    }

                    activity.LastActivity = DateTime.Now;
                    db.SaveChanges();
                }
            }
            catch (Exception exc)
            {
                DialogFactory.ShowError(exc.GetRootMessage(), "Ошибка");
            }
        }


        public static void GetAisWorker()
        {
            try
            {
                if (string.IsNullOrEmpty(AppVariables.ActualConnStr)) return;
                using (IPOContextA db = new IPOContextA())
                {
                    // Only the first user with VAIS set is considered, even if several have it.
                    var usr = db.IPO_USERS.Where(u => u.VAIS).Select(u => new { u.Id, u.FIO }).FirstOrDefault();
                    if (usr == null)
                    {
                        OnAnyoneSendsInAis?.Invoke(null, null);
                        return;
                    }
                    if (IsUserOnline(db, usr.Id))
                    {
                        // The URL comes from the first AIS_ITEMS row. A missing row or an empty
                        // URL both report "0:".
                        var dbAisItem = db.AIS_ITEMS.FirstOrDefault();
                        var aisUrl = dbAisItem?.URL_WebService;
                        if (!String.IsNullOrEmpty(aisUrl))
                            OnAnyoneSendsInAis?.Invoke(null, "1:" + usr.FIO);
                        else
                            OnAnyoneSendsInAis?.Invoke(null, "0:" + usr.FIO);
                    }
                    else
                        OnAnyoneSendsInAis?.Invoke(null, "0:" + usr.FIO);
                }
                
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the user's rows from every host, not just this machine. Errors are shown in a
        /// dialog instead of being thrown to the caller.
        /// </summary>
        public static void ClearActivity(int userId)
        {
            try
            {
                if (string.IsNullOrEmpty(AppVariables.ActualConnStr)) return;
                using (IPOContextA db = new IPOContextA())
                {
                    var activities = db.IPO_USER_ACTIVITIES.Where(x => x.UserId == userId);
                    db.IPO_USER_ACTIVITIES.RemoveRange(activities);
                    db.SaveChanges();
                }
            }
            catch (Exception exc)
            {
                DialogFactory.ShowError(exc.GetRootMessage(), "Ошибка");
            }
        }
    }
}
