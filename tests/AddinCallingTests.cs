/*
 * Drives the add-in end to end against the UCI server and a TAPI session. Each test opens an
 * AddinSession, builds the pane view model, sends server or console commands, and checks what the
 * pane, its commands and its call log show. The dialling test follows a number from the dial box,
 * a mail and the call log to the PlaceCall line on the TAPI console. The remaining tests cover
 * which numbers the parser and contacts yield, which incoming calls raise a popup, and how the
 * call log is capped, ordered, persisted and cleared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoVio.Helper;
using BranoVio.Infrastructure;
using BranoVio.Model.Enums;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace Tests
{
    /// <summary>The explorer pane, dialling, numbers in mails and contacts, popups, call log.</summary>
    public class AddinCallingTests
    {
        [Fact]
        public void PaneDialsFromDialBoxMailAndLogThroughTheUciServerAsTapiSeesIt()
        {
            using (var s = new AddinSession())
            using (var t = new TapiSession(withServer: false))
            {
                t.Command("open 0");
                // Phone id and area code are set before the pane is built, and the PlaceCall lines
                // below expect phone=202 and the area code 30.
                s.Settings.PhoneId = "202";
                s.Settings.AreaCode = "30";
                var pane = s.Pane();
                TestEnvironment.WaitFor(() => s.Server.ClientCount == 2, "the line and the add-in to attach");
                Assert.Empty(pane.CallLog);
                Assert.True(pane.SettingsCommand.CanExecute(null));

                // A blank number must leave the call command disabled; only a real number enables
                // it.
                pane.DialBox.Number = " ";
                Assert.False(pane.DialBox.CallCommand.CanExecute(null));
                pane.DialBox.Number = "030 1234567";
                Assert.True(pane.DialBox.CallCommand.CanExecute(null));
                pane.DialBox.CallCommand.Execute(null);
                // The dial box text "030 1234567" with area code 30 is expected to be dialled as
                // +49301234567, with the leading 0 dropped and +49 put in front.
                t.Console.WaitFor("PlaceCall(number=+49301234567, phone=202) -> call 1");
                t.Tapi.WaitFor("state=RingBack");
                // The caller part is cut out first, so the match checks only the origin and the
                // called number.
                Assert.Contains("origin=Outbound called=+49301234567/", t.Command("info 1").Replace("caller=202/ ", ""));

                var mail = (MailItem)s.Folder("F1").Items[0];
                // Index 1 is the second number found in the first mail of folder F1; its mobile
                // number is expected as +491719876543, with no area code added.
                pane.GetPhoneNumbers(mail)[1].CallCommand.Execute(null);
                t.Console.WaitFor("PlaceCall(number=+491719876543, phone=202) -> call 2");

                // Ending call 1 on the server puts it in the call log; redialling that entry must
                // place the same normalized number again as call 3.
                s.Server.Command("hangup 1");
                TestEnvironment.WaitFor(() => pane.CallLog.Count == 1, "the ended call in the log");
                pane.RedialCommand.Execute(pane.CallLog[0]);
                t.Console.WaitFor("PlaceCall(number=+49301234567, phone=202) -> call 3");
            }
        }

        /// <summary>
        /// Each row pairs a mail body with its expected numbers joined by "|", and "" means none.
        /// The rows cover the +49 (0) form, numbers across a line break, a slash separator and a
        /// foreign number, plus bodies whose digits must not match: invoice digits, digits glued to
        /// letters, a five-digit run, and null.
        /// </summary>
        [Theory]
        [InlineData("Bitte rufen Sie mich an: +49 (0)30 1234567 oder mobil 0171 9876543.", "+49 (0)30 1234567|0171 9876543")]
        [InlineData("Tel. +49 30 1234567, Fax +49 30 1234568\nZentrale 0049 89 555000", "+49 30 1234567|+49 30 1234568|0049 89 555000")]
        [InlineData("Ruf an: 030/1234567", "030/1234567")]
        [InlineData("+44 20 7946 0958 London", "+44 20 7946 0958")]
        [InlineData("Rechnung Nr. 2024123456 vom 14.12.2026", "")]
        [InlineData("Bestellung ABC-0301234567", "")]
        [InlineData("kurz 12345", "")]
        [InlineData(null, "")]
        public void EmailParserFindsThePhoneNumbersOfAMail(string body, string expected)
        {
            // The null row passes only if GetPhoneNumbers returns an empty sequence rather than
            // null, because string.Join throws on a null sequence.
            Assert.Equal(expected, string.Join("|", EmailParser.GetPhoneNumbers(body)));
        }

        [Fact]
        public void AContactShowsItsFilledPhoneFields()
        {
            // There is no server here; the contact's numbers come from the mailbox alone.
            using (var s = new AddinSession(withServer: false))
            {
                var anna = (ContactItem)s.Folder("F2").Items[0];
                var numbers = s.Pane().GetPhoneNumbers(anna);
                // Only filled phone fields are listed, in this order, and they keep their stored
                // formatting instead of a normalized form.
                Assert.Equal(new[] { "+49 (30) 1234567", "0171 9876543" }, numbers.Select(n => n.Number));
                Assert.All(numbers, n => Assert.True(n.CallCommand.CanExecute(null)));
            }
        }

        [Theory]
        [InlineData(true, false, "201|Jonas Keller")]
        [InlineData(false, true, "0301234567|Anna Berg")]
        [InlineData(false, false, "")]
        public void PopupFollowsTheSettingsForInternalAndExternalCallsWithTheCachedName(bool internalCalls, bool externalCalls, string expected)
        {
            using (var s = new AddinSession())
            {
                s.Settings.AreaCode = "30";
                s.Settings.IsCallPopupEnabledForInternalIncomingCalls = internalCalls;
                s.Settings.IsCallPopupEnabledForExternalIncomingCalls = externalCalls;
                var pane = s.Pane();
                // Popup names come from the phone number cache, so the rings wait until the cache
                // knows 201.
                TestEnvironment.WaitFor(() => pane.PhoneNumberCache.FindContact("201") != null, "the phone number cache");
                var popups = new List<string>();
                var closed = new List<string>();
                pane.PopupRequested += (id, number, name) => popups.Add(number + "|" + name);
                pane.PopupClosed += closed.Add;
                s.Server.Command("ring 201");
                // The server passes its own name for this caller, but the expected row carries the
                // cached contact name.
                s.Server.Command("ring 0301234567 unbekannt");
                s.Server.Command("answer 1");
                s.Server.Command("hangup 2");
                // Only call 2 is hung up, so the log holds exactly one entry while call 1 stays
                // answered.
                TestEnvironment.WaitFor(() => pane.CallLog.Count == 1, "the second call to end");
                Assert.Equal(expected, string.Join(";", popups));
                // Every popup must close again: call 1's on answer and call 2's on hangup.
                Assert.Equal(popups.Count, closed.Count);
            }
        }

        [Fact]
        public void CallLogKeepsEveryEndedCallWithItsStateCappedAndClears()
        {
            using (var s = new AddinSession())
            {
                // With a cap of 3 and four ended calls, the oldest call must fall out of the log.
                s.Settings.MaxCallLogEntries = 3;
                var pane = s.Pane();
                // Call 1 is inbound and answered, call 2 is inbound and not answered, call 3 is
                // outbound and answered, and call 4 is outbound and not answered; all four are
                // hung up.
                foreach (var command in new[] { "ring 0301", "answer 1", "hangup 1", "ring 0302", "hangup 2",
                    "dial 0303", "answer 3", "hangup 3", "dial 0304", "hangup 4" })
                {
                    s.Server.Command(command);
                }
                // The log is read through OnUiThread, so the check runs between UI posts and not
                // while one is changing the log.
                TestEnvironment.WaitFor(() => s.OnUiThread(() => pane.CallLog.Any(e => e.Number == "0304")), "the last call in the log");
                // Newest first: call 4 OutboundMissed, call 3 OutboundOk, call 2 InboundMissed;
                // call 1 was dropped by the cap.
                Assert.Equal(new[] { RedialEntryState.OutboundMissed, RedialEntryState.OutboundOk, RedialEntryState.InboundMissed },
                    pane.CallLog.Select(e => e.State).ToArray());
                // A fresh RedialController reads the same three numbers, so the log is stored
                // beyond the pane. Clear returns how many entries it removed, and a new controller
                // afterwards finds none.
                Assert.Equal(new[] { "0304", "0303", "0302" }, new RedialController().Entries.Select(e => e.Number));
                Assert.Equal(3, pane.RedialController.Clear());
                Assert.Empty(new RedialController().Entries);
            }
        }
    }
}
