/*
 * Checks that LoadAccounts builds one account per numbered registry subkey. It writes a full
 * account 3 and an account 7 that has only a username under a separate test key. The check against
 * account 3 needs the local wiki to be running.
 */
using Microsoft.Win32;
using Xunit;
using WikiBiff;

namespace WikiBiff.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AccountsAreLoadedFromTheRegistry()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\WikiBiffTests");
            RegistryKey acct = key.CreateSubKey("Accounts\\3");
            WikiAccount[] accounts;
            WikiAccount wiki, missing;

            acct.SetValue("Server", "localhost");
            acct.SetValue("ScriptPath", "/mediawiki/");
            acct.SetValue("Username", "Watcher");
            acct.SetValue("Password", "WatcherPass1");
            acct.SetValue("CheckMessages", 1, RegistryValueKind.DWord);
            acct.SetValue("MaxDiffs", 4, RegistryValueKind.DWord);
            acct.Close();
            // Account 7 has no Server value, so its check reports that instead of contacting a
            // server.
            key.CreateSubKey("Accounts\\7").SetValue("Username", "Watcher");

            accounts = Program.LoadAccounts(key);
            // The key tree is deleted before the asserts run, so a failing assert leaves no
            // registry keys behind.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\WikiBiffTests");

            Assert.Equal(2, accounts.Length);
            // The accounts are picked by id because the order of the subkeys is not relied on.
            wiki = accounts[0].idNum == 3 ? accounts[0] : accounts[1];
            missing = accounts[0].idNum == 7 ? accounts[0] : accounts[1];
            Assert.Equal(4, wiki.maxDiffs);
            Assert.False(wiki.CheckMessages());
            Assert.Equal("No new messages", wiki.lastStatus);
            Assert.Equal("Server address not found in registry", missing.lastStatus);
        }
    }
}
