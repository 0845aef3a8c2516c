/*
 * Tests the settings dialog built by AddinSession.Dialog. They cover what OK, Apply and Cancel
 * save through SettingsStore and EwsSettingsStore, and how folder, field and normalization changes
 * rebuild the pane's PhoneNumberCache and MapiFolderCache. Other tests run the directory check
 * against a local HTTP endpoint and look contacts up by numbers written in other ways. Rebuilds
 * and checks finish on other threads, so most assertions wait with TestEnvironment.WaitFor. Where
 * nothing should change, a fixed sleep is used instead. The last test builds folder view models
 * without a session to check how a selection spreads through a subtree.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BranoVio.Infrastructure;
using BranoVio.Persistence;
using BranoVio.ViewModels.Settings;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace Tests
{
    /// <summary>The settings dialog's state, the directory check, the phone number cache.</summary>
    public class AddinSettingsTests
    {
        [Fact]
        public void OkSavesAndClosesAndThePhoneFollows()
        {
            using (var s = new AddinSession())
            {
                var pane = s.Pane();
                var dialog = s.Dialog(pane);
                var closed = false;
                dialog.RequestClose += () => closed = true;
                // OK is expected to save the country code, close the dialog, clear HasChanges, and
                // pass the phone id to both the add-in settings and the pane's CallController.
                dialog.CountryCode = "+43";
                dialog.SelectedPhone = dialog.Phones.Single(p => p.Id == "202");
                dialog.OkCommand.Execute(null);
                Assert.True(closed);
                Assert.False(dialog.HasChanges);
                // A new SettingsStore loads from disk, so this proves the value was saved and not
                // only held in memory.
                Assert.Equal("+43", new SettingsStore().Load().CountryCode);
                Assert.Equal("202", s.Addin.Settings.PhoneId);
                Assert.Equal("202", pane.CallController.PhoneId);
            }
        }

        [Fact]
        public void ApplySavesUntilTheNextEditAndCancelClosesWithoutSaving()
        {
            using (var s = new AddinSession())
            {
                var dialog = s.Dialog(s.Pane());
                var closed = false;
                dialog.RequestClose += () => closed = true;
                // Apply is disabled until something is edited and disabled again right after it
                // runs.
                Assert.False(dialog.ApplyCommand.CanExecute(null));
                dialog.AreaCode = "89";
                Assert.True(dialog.ApplyCommand.CanExecute(null));
                dialog.ApplyCommand.Execute(null);
                Assert.False(dialog.ApplyCommand.CanExecute(null));
                Assert.False(closed);
                Assert.Equal("89", new SettingsStore().Load().AreaCode);
                dialog.AreaCode = "40";
                // Cancel closes without saving, so the store keeps 89 from the earlier Apply and
                // not the unsaved 40.
                dialog.CancelCommand.Execute(null);
                Assert.True(closed);
                Assert.Equal("89", new SettingsStore().Load().AreaCode);
            }
        }

        [Fact]
        public void FolderAndFieldChangesRebuildTheCachesAndNormalizationOffDoesNot()
        {
            using (var s = new AddinSession())
            {
                var pane = s.Pane();
                // This number belongs to a contact in the first subfolder, which the steps below
                // deselect.
                TestEnvironment.WaitFor(() => pane.PhoneNumberCache.FindContact("0221 44556677") != null, "the cache");
                var dialog = s.Dialog(pane);
                // The first save stores the first run's folder tree as the flat list of chosen folders.
                dialog.AreaCode = "30";
                dialog.ApplyCommand.Execute(null);
                // After Apply, only F2 remains in MapiFolderCache, and the subfolder's contact
                // must drop out of the rebuilt cache.
                dialog.Folders[0].SubFolders[0].IsSelected = false;
                Assert.True(dialog.HasChanges);
                dialog.ApplyCommand.Execute(null);
                Assert.Equal(new[] { "F2" }, pane.MapiFolderCache.Folders.Select(f => f.EntryID));
                TestEnvironment.WaitFor(() => pane.PhoneNumberCache.FindContact("0221 44556677") == null, "the rebuild without the subfolder");

                // Apply runs on the UI thread, as in Outlook; the rebuild must read the fields it saved.
                dialog.SelectedChosenField = "MobileTelephoneNumber";
                // Swaps the mobile field for the pager field. Afterwards the pager number must be
                // found, the mobile number must be gone, and a number from a field still chosen
                // must stay.
                dialog.RemovePhoneNumberFieldCommand.Execute(null);
                dialog.SelectedAvailableField = "PagerNumber";
                dialog.ChosePhoneNumberFieldCommand.Execute(null);
                s.OnUiThread(() => { dialog.ApplyCommand.Execute(null); return true; });
                TestEnvironment.WaitFor(() => pane.PhoneNumberCache.FindContact("0160 1112223") != null, "the rebuild with the pager field");
                Assert.Null(pane.PhoneNumberCache.FindContact("0171 9876543"));
                Assert.NotNull(pane.PhoneNumberCache.FindContact("+49 30 1234567"));

                // With normalization off, Apply must not rebuild the cache. The pager field is
                // removed, yet its number is still found after 300 ms.
                dialog.UsePhoneNumberNormalization = false;
                dialog.SelectedChosenField = "PagerNumber";
                dialog.RemovePhoneNumberFieldCommand.Execute(null);
                dialog.ApplyCommand.Execute(null);
                Thread.Sleep(300);
                Assert.NotNull(pane.PhoneNumberCache.FindContact("0160 1112223"));
            }
        }

        [Fact]
        public void ChangedEwsSettingsAreStoredEncryptedAndReinitializeTheController()
        {
            using (var s = new AddinSession())
            {
                var pane = s.Pane();
                // No Exchange service exists until EWS settings are entered.
                Assert.Null(pane.ExchangeController.ExchangeService);
                var dialog = s.Dialog(pane);
                dialog.RequestClose += () => { };
                dialog.EwsUser = "anna";
                dialog.EwsPassword = "geheim";
                dialog.EwsUrl = "http://127.0.0.1:1/EWS/Exchange.asmx";
                dialog.OkCommand.Execute(null);
                var stored = new EwsSettingsStore().Load();
                // The plain password is stored empty, and the encrypted copy decrypts to what was
                // typed.
                Assert.Equal("", stored.Password);
                Assert.Equal("geheim", PasswordEncryption.decrypt(stored.EncryptedPassword));
                // OK is expected to rebuild the Exchange service with the dialog's URL, compared
                // as a Uri.
                Assert.Equal(new Uri(dialog.EwsUrl), pane.ExchangeController.ExchangeService.Url);
                Assert.Equal(dialog.EwsUrl, s.Addin.EwsSettings.Url);
            }
        }

        /// <summary>A local EWS endpoint: Basic authentication, a ResolveNames answer for anna/geheim.</summary>
        private class EwsEndpoint : IDisposable
        {
            /// <summary>
            /// Starts set, so requests are answered at once; resetting it holds every response
            /// until it is set again.
            /// </summary>
            public readonly string Url;
            public readonly ManualResetEvent Answer = new ManualResetEvent(true);
            private readonly HttpListener listener = new HttpListener();

            public EwsEndpoint()
            {
                // A TcpListener on port 0 gets a free loopback port from the system. It is stopped
                // again so the HttpListener can take that port.
                var port = new TcpListener(IPAddress.Loopback, 0);
                port.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/EWS/";
                port.Stop();
                listener.Prefixes.Add(Url);
                listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, which ends the thread.
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    Answer.WaitOne();
                    var user = (HttpListenerBasicIdentity)context.User.Identity;
                    // Only the expected login gets 200; any other gets 401 with the same body.
                    context.Response.StatusCode = user.Name == "anna" && user.Password == "geheim" ? 200 : 401;
                    var body = Encoding.UTF8.GetBytes("<ResolveNamesResponse/>");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                // Answer is set before closing so a Serve thread blocked on it is released.
                Answer.Set();
                listener.Close();
            }
        }

        /// <summary>
        /// Resets IsGalValid to null, runs the check, and waits until a result is set and the
        /// command can run again before returning it.
        /// </summary>
        private static bool? Check(SettingsViewModel dialog, string user, string password, string url)
        {
            dialog.EwsUser = user;
            dialog.EwsPassword = password;
            dialog.EwsUrl = url;
            dialog.IsGalValid = null;
            dialog.CheckGalCommand.Execute(null);
            TestEnvironment.WaitFor(() => dialog.IsGalValid != null && dialog.CheckGalCommand.CanExecute(null), "the directory check", 20);
            return dialog.IsGalValid;
        }

        [Fact]
        public void DirectoryCheckSucceedsOnlyAgainstAReachableServerThatTakesTheLogin()
        {
            using (var ews = new EwsEndpoint())
            using (var s = new AddinSession())
            {
                var pane = s.Pane();
                var dialog = s.Dialog(pane);
                dialog.EwsUser = "anna";
                dialog.EwsPassword = "geheim";
                dialog.EwsUrl = ews.Url;
                // Holding the answer keeps the check running, so the result must first change from
                // false to null and only become true once the answer is let through.
                ews.Answer.Reset();
                dialog.IsGalValid = false;
                dialog.CheckGalCommand.Execute(null);
                TestEnvironment.WaitFor(() => dialog.IsGalValid == null, "the running check");
                ews.Answer.Set();
                TestEnvironment.WaitFor(() => dialog.IsGalValid == true, "the check against the endpoint", 20);

                // A wrong password, an unreachable port and a malformed URL each give false. None
                // of these checks creates the pane's Exchange service, and a correct check still
                // passes afterwards.
                Assert.False(Check(dialog, "anna", "falsch", ews.Url));
                Assert.False(Check(dialog, "anna", "geheim", "http://127.0.0.1:1/EWS/"));
                Assert.False(Check(dialog, "anna", "geheim", "keine url"));
                Assert.Null(pane.ExchangeController.ExchangeService);
                Assert.True(Check(dialog, "anna", "geheim", ews.Url));
            }
        }

        [Fact]
        public void CacheFindsAContactByANumberWrittenAnotherWayAndRefreshRebuildsIt()
        {
            using (var s = new AddinSession())
            {
                var pane = s.Pane();
                // The same contact must be found by several spellings of one number, in +49, 0049,
                // parenthesized and spaced forms; a number one digit off must find nothing.
                TestEnvironment.WaitFor(() => pane.PhoneNumberCache.FindContact("+49 171 98 76 543") != null, "the cache");
                Assert.Equal("Anna Berg", pane.PhoneNumberCache.FindContact("0049 171 9876543").Name);
                Assert.Equal("C1", pane.PhoneNumberCache.FindContact("(0171) 9876543").MapiEntryId);
                Assert.Null(pane.PhoneNumberCache.FindContact("0171 9876544"));

                // A contact added after the cache loaded is found only after the refresh command
                // rebuilds the cache.
                s.Folder("F2").Items.Add(new ContactItem { EntryID = "C9", FullName = "Neu", MobileTelephoneNumber = "0171 9876544" });
                s.Dialog(pane).RefreshPhoneNumberCacheCommand.Execute(null);
                TestEnvironment.WaitFor(() => pane.PhoneNumberCache.FindContact("0171 9876544") != null, "the refreshed cache");
            }
        }

        [Fact]
        public void WithoutNormalizationTheCacheStaysEmpty()
        {
            using (var s = new AddinSession())
            {
                // Normalization is turned off before the pane is built, so the cache must never
                // fill.
                s.Settings.UsePhoneNumberNormalization = false;
                var pane = s.Pane();
                Thread.Sleep(300);
                Assert.Null(pane.PhoneNumberCache.FindContact("0171 9876543"));
            }
        }

        [Fact]
        public void ChoosingAndRemovingFieldsKeepsBothListsSortedAndDisjoint()
        {
            using (var s = new AddinSession())
            {
                var dialog = s.Dialog(s.Pane());
                // Both lists must stay sorted and disjoint, and together hold all 19 field names.
                Action check = () =>
                {
                    Assert.Equal(dialog.ChosenPhoneNumberFields.OrderBy(x => x), dialog.ChosenPhoneNumberFields);
                    Assert.Equal(dialog.AvailablePhoneNumberFields.OrderBy(x => x), dialog.AvailablePhoneNumberFields);
                    Assert.Empty(dialog.ChosenPhoneNumberFields.Intersect(dialog.AvailablePhoneNumberFields));
                    Assert.Equal(19, dialog.ChosenPhoneNumberFields.Count + dialog.AvailablePhoneNumberFields.Count);
                };
                // Choosing a field moves it to the chosen list, selects it there and marks the
                // dialog changed.
                dialog.SelectedAvailableField = "PagerNumber";
                dialog.ChosePhoneNumberFieldCommand.Execute(null);
                Assert.Contains("PagerNumber", dialog.ChosenPhoneNumberFields);
                Assert.Equal("PagerNumber", dialog.SelectedChosenField);
                Assert.True(dialog.HasChanges);
                check();
                dialog.SelectedChosenField = "BusinessTelephoneNumber";
                dialog.RemovePhoneNumberFieldCommand.Execute(null);
                Assert.Contains("BusinessTelephoneNumber", dialog.AvailablePhoneNumberFields);
                check();

                dialog.HasChanges = false;
                // A null selection and the other picks below are expected to change neither list
                // nor HasChanges.
                var chosen = dialog.ChosenPhoneNumberFields.ToList();
                foreach (var selection in new[] { null, "Fax", "MobileTelephoneNumber" })
                {
                    dialog.SelectedAvailableField = selection;
                    dialog.ChosePhoneNumberFieldCommand.Execute(null);
                }
                dialog.SelectedChosenField = "TelexNumber";
                dialog.RemovePhoneNumberFieldCommand.Execute(null);
                Assert.Equal(chosen, dialog.ChosenPhoneNumberFields);
                Assert.False(dialog.HasChanges);
            }
        }

        [Fact]
        public void FolderSelectionIsPushedThroughTheSubtreeAndMarksTheDialogChanged()
        {
            var dialog = new SettingsViewModel();
            // The dialog is built without a session; ParentViewModel links each folder to it so
            // selection changes can mark it changed.
            var child = new FolderViewModel { IsSelected = false, SubFolders = null, ParentViewModel = dialog };
            var parent = new FolderViewModel { IsSelected = true, SubFolders = new ObservableCollection<FolderViewModel> { child }, ParentViewModel = dialog };
            dialog.HasChanges = false;
            Assert.False(child.IsSelected);
            // UpdateRecursive copies the parent's selection onto its child.
            parent.UpdateRecursive();
            Assert.True(child.IsSelected);
            // Deselecting the parent must clear the child too and mark the dialog changed.
            parent.IsSelected = false;
            Assert.False(child.IsSelected);
            Assert.True(dialog.HasChanges);
        }
    }
}
