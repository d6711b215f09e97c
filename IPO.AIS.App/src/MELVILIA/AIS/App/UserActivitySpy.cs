namespace MELVILIA.AIS.App;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EdExtensions;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.CommonUI;

/// <summary>
/// Keeps one activity row per current user alive and reports whether the VAIS user is online.
/// </summary>
public static class UserActivitySpy
{
    /// <summary>
    /// The token source made here serves a StopLogging before any DoLogging; each DoLogging makes
    /// its own.
    /// </summary>
    static UserActivitySpy()
    {
        _tokenSource = new CancellationTokenSource();
    }

    /// <summary>
    /// В секундах - через сколько времени выводить сообщение о том что пользователь не в системе
    /// </summary>
    public const int UserInactiveTimeInSeconds = 15;

    private static CancellationTokenSource _tokenSource;
    private static int _lastUserId;

    /// <summary>
    /// Выполняет первоначальное логгирование, потом запускает процесс
    /// </summary>
    public static void DoLogging()
    {
        // Remembers which user the row belongs to, so UpdateActivity can clear that user's row if
        // the current user changes.
        _lastUserId = DatabaseLogic.CurrentUserId;
        //запуск обновление активности в отдельном потоке
        _tokenSource = new CancellationTokenSource();
        Task.Run(() => DoWork(_tokenSource.Token));
    }

    public static void StopLogging()
    {
        // Cancels first so the worker stops refreshing; otherwise it could recreate the row
        // straight after it is cleared.
        _tokenSource.Cancel();
        ClearActivity(DatabaseLogic.CurrentUserId);
    }

    /// <summary>
    /// В онлайне ли пользователь
    /// </summary>
    public static bool IsUserOnline(IPOContext db, int userId)
    {
        // This overload uses the caller's context and never creates or disposes one.
        if (db == null)
            throw new ArgumentNullException(nameof(db), "Параметр не должен быть null");

        var res = false;
        var activity =
            db.IPO_USER_ACTIVITIES.FirstOrDefault(x => x.UserId == userId);

        if (activity != null)
            res = IsOnlineInternal(activity.LastActivity);
        return res;
    }

    /// <summary>
    /// В онлайне ли пользователь на другом хосте
    /// </summary>
    public static bool IsUserOnlineOnAnotherHost(IPOContext db, int userId)
    {
        if (db == null)
            throw new ArgumentNullException(nameof(db), "Параметр не должен быть null");

        var res = false;
        var activity =
            db.IPO_USER_ACTIVITIES
                .FirstOrDefault(x => x.UserId == userId && x.Host != Environment.MachineName);

        if (activity != null)
            res = IsOnlineInternal(activity.LastActivity);
        return res;
    }

    /// <summary>
    /// В онлайне ли пользователь
    /// </summary>
    public static bool IsUserOnline(int userId)
    {
        var res = false;
        using (var db = new IPOContext())
        {
            var activity =
                db.IPO_USER_ACTIVITIES.FirstOrDefault(x => x.UserId == userId);

            if (activity != null)
                res = IsOnlineInternal(activity.LastActivity);
        }

        return res;
    }

    /// <summary>
    /// В онлайне ли пользователь
    /// </summary>
    private static bool IsOnlineInternal(DateTime lastActivityTs)
    {
        // Uses local time on both sides; it matches only while every host writes LastActivity with
        // DateTime.Now in the same time zone.
        var diff = DateTime.Now - lastActivityTs;
        // Online means a refresh within the last 15 seconds, for example 14.9 s ago is online and
        // 15 s ago is not.
        return diff.TotalSeconds < UserInactiveTimeInSeconds;
    }

    /// <summary>
    /// Постоянный процесс в котором обновляется активность
    /// </summary>
    /// <param name="token"></param>
    private static void DoWork(CancellationToken token)
    {
        // The loop refreshes once, then sleeps in 1 s steps 7 times, so cancellation is noticed
        // within about a second.
        var i = 0;
        while (true)
        {
            UpdateActivity();
            GetAisWorker();
            // The refresh interval is half the online threshold, so a slow save does not make an
            // active user look offline to others.
            while (i < UserInactiveTimeInSeconds / 2)
            {
                i++;
                Thread.Sleep(1000);
                if (token.IsCancellationRequested)
                    return;
            }

            i = 0;
        }
    }

    /// <summary>
    /// Payload is null when no VAIS user exists, otherwise "1:" or "0:" followed by that user's
    /// FIO.
    /// </summary>
    internal static event EventHandler<string> OnAnyoneSendsInAis;

    private static void UpdateActivity()
    {
        // With no connection string, or before login, nothing is written.
        if (string.IsNullOrEmpty(AppVariables.ActualConnStr))
            return;

        if (DatabaseLogic.CurrentUser?.Login == null)
            return;

        if (_lastUserId != DatabaseLogic.CurrentUserId)
        {
            ClearActivity(_lastUserId);
            _lastUserId = DatabaseLogic.CurrentUserId;
        }

        try
        {
            using (var db = new IPOContext())
            {
                var ev = db.IPO_USER_ACTIVITIES.FirstOrDefault(x => x.UserId == DatabaseLogic.CurrentUserId);
                if (ev == null)
                {
                    // A row is added only when none exists; the host is recorded just at creation.
                    ev = new IPO_USER_ACTIVITY { UserId = DatabaseLogic.CurrentUserId, UserLogin = DatabaseLogic.CurrentUser.Login, Host = Environment.MachineName };
                    db.IPO_USER_ACTIVITIES.Add(ev);
                }

                //Обновим события
                ev.LastActivity = DateTime.Now;
                db.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            // Shows an error dialog from the worker thread on every failed save, which can repeat
            // every 15 seconds.
            DialogFactory.ShowError(ex.GetRootMessage());
        }
    }

    public static void GetAisWorker()
    {
        try
        {
            if (string.IsNullOrEmpty(AppVariables.ActualConnStr))
                return;

            using (var db = new IPOContext())
            {
                // Only the first user with VAIS set is considered.
                var userData = db.IPO_USERS
                    .Where(u => u.VAIS)
                    .Select(u => new { u.Id, u.FIO })
                    .FirstOrDefault();

                if (userData == null)
                {
                    OnAnyoneSendsInAis?.Invoke(null, null);
                    return;
                }

                var isUserOnline = IsUserOnline(db, userData.Id);

                if (isUserOnline)
                {
                    var item = db.AIS_ITEMS.FirstOrDefault();
                    // "1" needs both the VAIS user online and a non-empty web service URL on the
                    // first AIS item.
                    if(item?.URL_WebService is string url && !string.IsNullOrEmpty(url))
                        OnAnyoneSendsInAis?.Invoke(null, $"1:{userData.FIO}");
                    else
                        OnAnyoneSendsInAis?.Invoke(null, $"0:{userData.FIO}");
                }
                else
                    OnAnyoneSendsInAis?.Invoke(null, $"0:{userData.FIO}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Удаляет записи об активности пользователя
    /// </summary>
    /// <param name="userId"></param>
    public static void ClearActivity(int userId)
    {
        try
        {
            if (string.IsNullOrEmpty(AppVariables.ActualConnStr))
                return;
            using (var db = new IPOContext())
            {
                // Removes every row for this user, including rows written from other hosts.
                var ev = db.IPO_USER_ACTIVITIES.Where(x => x.UserId == userId);

                db.IPO_USER_ACTIVITIES.RemoveRange(ev);
                db.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            DialogFactory.ShowError(ex.GetRootMessage());
        }
    }
}
