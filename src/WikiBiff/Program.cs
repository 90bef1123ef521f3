/*
 * Runs a tray notifier that checks each wiki account stored in the registry for new talk-page
 * messages and watchlist edits, first at startup and then every five minutes. Each check rebuilds
 * the tray menu with every account's latest statuses and may pop up a balloon. ShowAlert records
 * which account and diffs the balloon belongs to in shared static fields. BalloonClicked reads
 * those fields to open the talk page or diff URLs, or to clear the messages flag. Only the most
 * recent balloon is remembered.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WikiBiff
{
    public class Program
    {
        /// <summary>
        /// Timer intervals are in milliseconds, so 5 * 60 * 1000 = 300000 ms is five minutes.
        /// </summary>
        private const int checkInterval = 5 * 60 * 1000;

        private static WikiAccount[] accounts;
        private static NotifyIcon icon;
        /// <summary>
        /// Only the last alert shown is kept, so if one check raises several, a click acts on the
        /// last one.
        /// </summary>
        private static WikiAccount alertAccount;
        private static WatchlistResult[] alertDiffs;

        [STAThread]
        static void Main()
        {
            // This is the Windows Forms timer, so ticks run on the message loop started by
            // Application.Run and never overlap a click handler.
            Timer timer = new Timer();

            // CreateSubKey opens the key or creates it, so a first run gets an empty account list
            // instead of a null key.
            accounts = LoadAccounts(Registry.CurrentUser.CreateSubKey("Software\\WikiBiff"));

            icon = new NotifyIcon();
            icon.Icon = SystemIcons.Information;
            icon.Text = "WikiBiff";
            // CheckAll clears and refills this menu, so it has to exist before the first check.
            icon.ContextMenu = new ContextMenu();
            icon.BalloonTipClicked += new EventHandler(BalloonClicked);
            icon.Visible = true;

            timer.Interval = checkInterval;
            timer.Tick += new EventHandler(CheckAll);
            timer.Start();
            // Checks once straight away instead of waiting for the first tick; this must come
            // after the icon is set up because CheckAll uses it.
            CheckAll(null, null);

            // Runs without a form until Exit calls Application.Exit; hiding the icon afterwards
            // keeps a stale icon out of the tray.
            Application.Run();
            icon.Visible = false;
        }

        /// <summary>
        /// Each subkey under Accounts becomes one account, and its name is parsed as the numeric
        /// id, so a non-numeric name throws. A missing string value is passed as null, and a
        /// missing MaxDiffs becomes 0.
        /// </summary>
        public static WikiAccount[] LoadAccounts(RegistryKey key)
        {
            WikiAccount[] result = new WikiAccount[0];
            RegistryKey accts, acct;
            string[] ids;

            accts = key.OpenSubKey("Accounts");
            if (accts == null)
                return result;

            ids = accts.GetSubKeyNames();
            for (int i = 0; i < ids.Length; i++)
            {
                acct = accts.OpenSubKey(ids[i]);
                Array.Resize<WikiAccount>(ref result, result.Length + 1);
                result[result.Length - 1] = new WikiAccount(int.Parse(ids[i]), (string)acct.GetValue("Server"), (string)acct.GetValue("ScriptPath"), (string)acct.GetValue("Username"), (string)acct.GetValue("Password"), Flag(acct, "CheckMessages"), Flag(acct, "CheckWatchlist"), Flag(acct, "Minor"), Flag(acct, "IgnoreMinor"), Flag(acct, "Bot"), Flag(acct, "IgnoreBot"), Flag(acct, "Anon"), Flag(acct, "IgnoreAnon"), Flag(acct, "LaunchOnClick"), Flag(acct, "ClearAlert"), (int)acct.GetValue("MaxDiffs", 0));
                acct.Close();
            }
            accts.Close();

            return result;
        }

        /// <summary>
        /// A missing value counts as false, and any non-zero DWORD counts as true.
        /// </summary>
        private static bool Flag(RegistryKey acct, string name)
        {
            return (int)acct.GetValue(name, 0) != 0;
        }

        /// <summary>
        /// A non-null watchlist result moves lastTime to diffs[0].timestamp, which is the newest
        /// entry because results come newest first. With two diffs the balloon reads
        /// "Watcher@localhost: 2 new edits on watchlist", followed by each title on its own line.
        /// </summary>
        private static void CheckAll(object sender, EventArgs e)
        {
            WatchlistResult[] diffs;
            string name, text;

            icon.ContextMenu.MenuItems.Clear();
            for (int i = 0; i < accounts.Length; i++)
            {
                name = accounts[i].username + "@" + accounts[i].server + ": ";
                if (accounts[i].CheckMessages())
                    ShowAlert(accounts[i], null, name + accounts[i].lastStatus);

                diffs = accounts[i].CheckWatchlist();
                if (diffs != null)
                {
                    accounts[i].lastTime = diffs[0].timestamp;
                    text = name + accounts[i].lastWlStatus;
                    for (int j = 0; j < diffs.Length; j++)
                        text += "\n" + diffs[j].title;
                    ShowAlert(accounts[i], diffs, text);
                }

                // Each account adds two label-only items, its message status and its watchlist
                // status, and Exit is added last.
                icon.ContextMenu.MenuItems.Add(name + accounts[i].lastStatus);
                icon.ContextMenu.MenuItems.Add(name + accounts[i].lastWlStatus);
            }
            icon.ContextMenu.MenuItems.Add("Exit", new EventHandler(Exit));
        }

        /// <summary>
        /// A null diffs marks a talk-page alert. The balloon asks to stay for 10000 ms.
        /// </summary>
        private static void ShowAlert(WikiAccount acct, WatchlistResult[] diffs, string text)
        {
            alertAccount = acct;
            alertDiffs = diffs;
            icon.ShowBalloonTip(10000, "WikiBiff", text, ToolTipIcon.Info);
        }

        /// <summary>
        /// alertAccount is reset at the end, so clicking again does nothing until a new alert is
        /// shown.
        /// </summary>
        private static void BalloonClicked(object sender, EventArgs e)
        {
            if (alertAccount == null)
                return;

            if (alertAccount.launchOnClick)
            {
                if (alertDiffs == null)
                    OpenUrl("http://" + alertAccount.server + alertAccount.talkPageUrl);
                else
                {
                    // Opens at most maxDiffs diffs, so the registry default of 0 opens none.
                    for (int i = 0; i < alertDiffs.Length && i < alertAccount.maxDiffs; i++)
                        OpenUrl(alertDiffs[i].url);
                }
            }
            // Clearing applies only to message alerts and does not depend on launchOnClick.
            if (alertAccount.clearAlert && alertDiffs == null)
                alertAccount.ClearNewMessages();

            alertAccount = null;
        }

        // Mono's shell execute does not hand urls on to xdg-open, so it is called by name there
        private static void OpenUrl(string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", "\"" + url + "\"");
            else
                Process.Start(url);
        }

        /// <summary>
        /// Ending the message loop lets Main go on to hide the icon.
        /// </summary>
        private static void Exit(object sender, EventArgs e)
        {
            Application.Exit();
        }
    }
}
