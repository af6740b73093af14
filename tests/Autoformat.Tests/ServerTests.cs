/*
 * Runs the subscription and AI requests of ServerBackend and AiService against StandInServer and
 * checks both the parsed answers and what the server recorded. StandIn starts the server once
 * through its static constructor and puts it back to unpaid with SetRateLimit(30, 60). It also
 * filters the server's shared call log by key and path. ServerTests calls that reset before every
 * test and links a device through LinkStart and LinkPoll when a paid key is needed. Ask turns each
 * callback-style AiService call into a blocking one. Assertions then read results, recorded calls
 * with their statuses and idempotency keys, and usage counts from StandInServer.Used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using ServerStandIn;
using WindowCapture.Integration;
using WindowCapture.Models;
using Xunit;

namespace WindowCapture.Tests
{
    /// <summary>
    /// The server stand-in, started once in this process on <see cref="TestEnvironment.ServerPort"/>, where
    /// ServerBackend already points; each test class resets it to unpaid with the usual rate limit.
    /// </summary>
    static class StandIn
    {
        /// <summary>The file the stand-in serves as GET /v1/version.</summary>
        public static readonly string Manifest = Path.Combine(TestEnvironment.Root, "version.json");

        /// <summary>
        /// C# runs a static constructor once, before StandIn is first used, so the first Reset
        /// starts the server and every later test reuses it.
        /// </summary>
        static StandIn() { StandInServer.Start(TestEnvironment.ServerPort, Manifest); }

        public static void Reset()
        {
            StandInServer.SetPaid(false);
            StandInServer.SetRateLimit(30, 60);
        }

        /// <summary>The calls the stand-in saw on one path with one key, in order.</summary>
        public static List<StandInServer.Call> Calls(string key, string path)
        {
            // Filters under a lock on the Calls list and copies the matches with ToList, so the
            // result can be indexed after the lock is released.
            lock (StandInServer.Calls) return StandInServer.Calls.Where(c => c.Key == key && c.Path == path).ToList();
        }
    }

    /// <summary>
    /// The subscription and AI calls through ServerBackend and AiService against the stand-in: unpaid,
    /// linked, paid answers, a busy device, a rate limit and a lost answer. In the settings collection, since
    /// the licence, the journal and the picture settings are shared, and AI answers come back through
    /// UiThread.Post, which must find no dialog of another test open.
    /// </summary>
    [Collection("settings")]
    public class ServerTests
    {
        /// <summary>
        /// A short coursework text: a title line with its topic in guillemets, an introduction, two
        /// numbered sections and a conclusion. The review, section and presentation assertions are
        /// checked against these parts.
        /// </summary>
        const string Work = "Курсовая работа\nна тему «Учёт заявок в сервисной фирме»\nВВЕДЕНИЕ\n" +
            "Работа посвящена учёту заявок. Цель работы — упростить их обработку.\n" +
            "1 Анализ предметной области\nЗаявки поступают по почте и по телефону. Сейчас их учёт ведётся вручную.\n" +
            "2 Проектирование базы данных\nБаза данных хранит заявки и клиентов. Для неё выбрана реляционная модель.\n" +
            "ЗАКЛЮЧЕНИЕ\nСистема учёта заявок спроектирована.";

        /// <summary>
        /// The titles of Work's two numbered sections, in order. The intro section and slides 2–3
        /// of the presentation are expected to match them.
        /// </summary>
        static readonly string[] Parts = { "Анализ предметной области", "Проектирование базы данных" };

        /// <summary>
        /// xUnit makes a new instance for every test, so this reset runs before each one.
        /// </summary>
        public ServerTests() { StandIn.Reset(); }

        /// <summary>The device link as SubscriptionForm drives it, with the stand-in set paid; returns the stored key.</summary>
        static string Link()
        {
            // LinkStart opens a link. Marking the server paid makes the next poll approve it, and
            // that approval stores the key in LicenseInfo.Instance, where the caller reads it.
            ServerBackend.Result start = ServerBackend.LinkStart();
            Assert.True(start.Ok, start.Message);
            StandInServer.SetPaid(true);
            Assert.Equal("approved", ServerBackend.LinkPoll(start.LinkDeviceCode).LinkState);
            return LicenseInfo.Instance.Key;
        }

        /// <summary>Runs one AiService call and waits for its onDone.</summary>
        static AiService.AiResult Ask(Action<Action<AiService.AiResult>> call)
        {
            // Set from the onDone callback, which may run on another thread. It is read only after
            // done is signalled.
            AiService.AiResult result = null;
            var done = new ManualResetEventSlim();
            call(r => { result = r; done.Set(); });
            // Waits up to 60 000 ms, so a lost callback fails the test with "no answer" instead of
            // hanging it.
            Assert.True(done.Wait(60000), "no answer");
            return result;
        }

        static Bitmap Shot()
        {
            // The Describe answer is expected to echo this size as "320×200".
            var b = new Bitmap(320, 200);
            using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.White); g.FillRectangle(Brushes.Navy, 20, 20, 120, 60); }
            return b;
        }

        [Fact]
        public void UnpaidDescribeAsksForASubscriptionWithTheActionUrl()
        {
            // A key the server has never marked as paid.
            LicenseInfo.Instance.Key = "sk-never-paid";
            AiService.AiResult r;
            // The bitmap can be disposed right after Ask, because Ask blocks until onDone has run.
            using (Bitmap shot = Shot()) r = Ask(done => AiService.DescribeAsync(shot, Work, done));
            Assert.False(r.Ok);
            Assert.True(r.NeedsSubscription);
            Assert.Equal(StandInServer.BaseUrl + "/subscribe", r.ActionUrl);
        }

        [Fact]
        public void DeviceLinkStoresTheKeyOnceThePlanIsPaid()
        {
            // Starts from no stored key, so the key can only come from the link.
            LicenseInfo.Instance.Clear();
            ServerBackend.Result start = ServerBackend.LinkStart();
            Assert.True(start.Ok, start.Message);
            Assert.Contains(start.LinkUserCode, start.LinkVerifyUrl);
            // Before payment the poll is denied and no key is stored.
            Assert.Equal("denied", ServerBackend.LinkPoll(start.LinkDeviceCode).LinkState);
            Assert.False(LicenseInfo.Instance.HasKey);

            StandInServer.SetPaid(true);
            Assert.Equal("approved", ServerBackend.LinkPoll(start.LinkDeviceCode).LinkState);
            string key = LicenseInfo.Instance.Key;
            // A freshly linked key has used nothing yet. Load reads the key back from storage,
            // which shows it was persisted, and the quota limit is copied from the server.
            Assert.Equal(0, StandInServer.Used(key));
            Assert.Equal(key, LicenseInfo.Load().Key);
            Assert.Equal(StandInServer.QuotaLimit, LicenseInfo.Instance.QuotaLimit);
        }

        [Fact]
        public void PaidAnswersComeBackParsed()
        {
            // Only the stored key is needed, so Link's return value is ignored.
            Link();
            AiService.AiResult describe;
            using (Bitmap shot = Shot()) describe = Ask(done => AiService.DescribeAsync(shot, Work, done));
            Assert.True(describe.Ok, describe.Message);
            Assert.Contains("320×200", describe.Description);
            Assert.False(string.IsNullOrWhiteSpace(describe.Caption));

            // Work has an introduction and a conclusion but no third section, so the review is
            // expected to mark them true, true, false and list only the third as missing.
            var template = new FormatTemplate { Sections = new List<string> { "Введение", "Заключение", "Приложение А" } };
            AiService.AiResult review = Ask(done => AiService.ReviewAsync(Work, template, done));
            Assert.True(review.Ok, review.Message);
            Assert.Equal(new[] { true, true, false }, review.Review.Sections.Select(s => s.Present));
            Assert.Equal(new[] { "Приложение А" }, review.Review.Missing);
            // Issues and Levels are parallel lists, with one level for each issue.
            Assert.Equal(review.Review.Issues.Count, review.Review.Levels.Count);

            AiService.AiResult intro = Ask(done => AiService.SectionAsync("intro", Work, template, done));
            Assert.True(intro.Ok, intro.Message);
            Assert.Equal(Parts, intro.SectionBasedOn);
            Assert.Contains("предметной области", intro.SectionText);

            // Asks for 4 entries. The answer must contain exactly 4 non-empty entries and 2
            // citations.
            AiService.AiResult books = Ask(done => AiService.BibliographyAsync(Work, done, options: new BibliographyOptions { Count = 4 }));
            Assert.True(books.Ok, books.Message);
            Assert.Equal(4, books.Bibliography.Entries.Count);
            Assert.All(books.Bibliography.Entries, e => Assert.False(string.IsNullOrWhiteSpace(e.Text)));
            Assert.Equal(2, books.Bibliography.Citations.Count);

            // The title is expected to be the topic inside Work's guillemets, and the two slides
            // after the first are named after Parts.
            AiService.AiResult slides = Ask(done => AiService.PresentationAsync(Work, WorkKind.Unknown, null, done));
            Assert.True(slides.Ok, slides.Message);
            Assert.Equal("Учёт заявок в сервисной фирме", slides.Presentation.Title);
            Assert.Equal(Parts, slides.Presentation.Slides.Skip(1).Take(2).Select(s => s.Title));
            Assert.All(slides.Presentation.Slides, s => Assert.NotEmpty(s.Bullets));
        }

        [Fact]
        public void PictureOverTheSizeLimitIsSentScaledDownToTheLimit()
        {
            // Bitmaps made in memory have no resolution under Mono; the scaled copy must still be made.
            Link();
            // The picture is 5/4 × limit by 5/8 × limit, a 2:1 shape. Scaling its long side down
            // to the limit gives limit × limit/2; for example, a limit of 1600 turns 2000×1000
            // into 1600×800.
            int limit = TitlePageData.Instance.Gemini.ImageMaxSide;
            AiService.AiResult r;
            using (var big = new Bitmap(limit * 5 / 4, limit * 5 / 8))
            {
                using (Graphics g = Graphics.FromImage(big)) { g.Clear(Color.White); g.FillRectangle(Brushes.Navy, 40, 40, 600, 300); }
                r = Ask(done => AiService.DescribeAsync(big, Work, done));
            }
            Assert.True(r.Ok, r.Message);
            Assert.Contains(limit + "×" + limit / 2, r.Description);
        }

        [Fact]
        public void BusyDeviceIsTakenOver()
        {
            Link();
            // LicenseInfo is shared, so the real device id is saved and restored in the finally
            // block.
            string self = LicenseInfo.Instance.DeviceId;
            var texts = new List<string> { "На снимке показано окно программы." };
            try
            {
                // Posing as a different device id, the call is expected to be refused as busy
                // elsewhere, with a takeover offered but no subscription asked for.
                LicenseInfo.Instance.DeviceId = "0123456789abcdef0123456789abcdef";
                AiService.AiResult busy = Ask(done => AiService.RephraseAsync(texts, done));
                Assert.False(busy.Ok);
                Assert.True(busy.IsBusyElsewhere);
                Assert.False(busy.NeedsSubscription);
                Assert.True(busy.CanTakeover);
                // The label reported for the busy device equals this process's DeviceLabel,
                // because only the id was changed.
                Assert.Equal(LicenseInfo.Instance.DeviceLabel, busy.BusyDeviceLabel);

                // With takeover set, the call succeeds and the key moves to the current device id.
                AiService.AiResult taken = Ask(done => AiService.RephraseAsync(texts, done, takeover: true));
                Assert.True(taken.Ok, taken.Message);
                LicenseInfo.Instance.DeviceId = self;
                // Back on the original id, that device is now the one the server sees as busy.
                Assert.True(Ask(done => AiService.RephraseAsync(texts, done)).IsBusyElsewhere);
            }
            finally { LicenseInfo.Instance.DeviceId = self; }
        }

        [Fact]
        public void RateLimitedCallIsRetriedWithTheSameKeyAndChargedOnce()
        {
            string key = Link();
            var pauses = new List<int>();
            // Wraps the sleep hook so it still pauses and also records each pause. The original
            // hook and the usual rate limit are restored in the finally block.
            Action<int> sleep = ServerBackend.RateLimitSleep;
            ServerBackend.RateLimitSleep = ms => { pauses.Add(ms); sleep(ms); };
            // A tighter limit makes the second rephrase hit 429 once before its retry succeeds.
            StandInServer.SetRateLimit(1, 2);
            try
            {
                Assert.True(ServerBackend.Rephrase(new List<string> { "Первый текст." }).Ok);
                ServerBackend.Result second = ServerBackend.Rephrase(new List<string> { "Второй текст." });
                Assert.True(second.Ok, second.Message);
            }
            finally { ServerBackend.RateLimitSleep = sleep; StandInServer.SetRateLimit(30, 60); }
            List<StandInServer.Call> calls = StandIn.Calls(key, "/v1/rephrase");
            // The 429 call and its retry share one idempotency key, only one pause happens, and
            // usage is 2, so the retry is charged once.
            Assert.Equal(new[] { 200, 429, 200 }, calls.Select(c => c.Status));
            Assert.NotNull(calls[1].IdempotencyKey);
            Assert.Equal(calls[1].IdempotencyKey, calls[2].IdempotencyKey);
            Assert.Single(pauses);
            Assert.Equal(2, StandInServer.Used(key));
        }

        [Fact]
        public void LostAnswerIsServedFromTheJournal()
        {
            string key = Link();
            var texts = new List<string> { "На снимке показано окно настроек." };
            // The server handles and charges the next call but drops its answer, so the client
            // sees a NetworkError while usage is already 1.
            StandInServer.LoseNextAnswer();
            Assert.Equal(ServerBackend.Status.NetworkError, ServerBackend.Rephrase(texts).Status);
            Assert.Equal(1, StandInServer.Used(key));

            // Repeating the same texts sends the same idempotency key again. The server marks that
            // call Replayed and does not charge again, so usage stays 1.
            ServerBackend.Result again = ServerBackend.Rephrase(texts);
            Assert.True(again.Ok, again.Message);
            Assert.Single(again.Texts);
            Assert.Equal(1, StandInServer.Used(key));
            List<StandInServer.Call> calls = StandIn.Calls(key, "/v1/rephrase");
            Assert.Equal(2, calls.Count);
            Assert.Equal(calls[0].IdempotencyKey, calls[1].IdempotencyKey);
            Assert.True(calls[1].Replayed);
        }
    }
}
