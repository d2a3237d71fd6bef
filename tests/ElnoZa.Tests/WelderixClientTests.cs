using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ElnoZa.Tests
{
    public class WelderixClientTests : IClassFixture<StandIn>, System.IDisposable
    {
        const string Id = "demo";
        const string Password = "demo-password";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temp file, which
        /// the constructor fills and Dispose deletes.
        /// </summary>
        readonly string file = Path.GetTempFileName();
        readonly StandIn standIn;

        public WelderixClientTests(StandIn standIn)
        {
            this.standIn = standIn;
            File.WriteAllText(file, "twelve bytes");
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        static WelderixClient SignedIn()
        {
            WelderixClient c = new WelderixClient();
            Assert.True(c.Authenticate(Id, Password));
            return c;
        }

        WelderixShareEvent Shared(WelderixClient c, params string[] names)
        {
            foreach (string name in names)
            {
                Assert.True(c.ShareUpload("folder", file, name));
            }
            // On success the client fills ShareId and ShareUrl into this event. The numbers travel
            // as strings, and these values give a share that is neither expired nor used up.
            WelderixShareEvent e = new WelderixShareEvent { Comment = "a comment", SharePassword = "pw", DownloadLimit = "5", ExpireDays = "10" };
            Assert.True(c.ShareComplete(e));
            return e;
        }

        static List<ShareDetails> Details(WelderixClient c, string shareId)
        {
            Assert.True(c.ShareDetails(shareId));
            return c.GetShareDetails();
        }

        [Fact]
        public void Authenticate_AcceptsTheAccount_AndRefusesAWrongPassword()
        {
            SignedIn();

            WelderixClient c = new WelderixClient();
            Assert.False(c.Authenticate(Id, "wrong"));
            Assert.Equal("401", c.GetErrorCode());
            Assert.Equal("Authentication failed", c.GetErrorMessage());
        }

        [Fact]
        public void ShareUpload_RefusedBeforeAuthenticate_AndTheFileArrivesAfter()
        {
            Assert.False(new WelderixClient().ShareUpload("folder", file, "a.txt"));

            WelderixClient c = SignedIn();
            WelderixShareEvent e = Shared(c, "a.txt");
            Assert.Equal("12", Details(c, e.ShareId).Single().FileSize);
            // A path that does not exist makes the upload fail even with a valid session.
            Assert.False(c.ShareUpload("folder", file + ".missing", "b.txt"));
        }

        [Fact]
        public void ShareComplete_GivesUrlAndId()
        {
            WelderixShareEvent e = Shared(SignedIn(), "a.txt", "b c.txt");

            Assert.Contains(e.ShareId, e.ShareUrl);
        }

        [Fact]
        public void ShareComplete_SharesOnlyTheFilesUploadedSinceTheLastShare()
        {
            WelderixClient c = SignedIn();
            Shared(c, "a.txt");

            WelderixShareEvent e = Shared(c, "b.txt");
            // Only b.txt is listed, so a successful ShareComplete empties the client's list of
            // pending uploads.
            Assert.Equal("b.txt", Details(c, e.ShareId).Single().FileName);
        }

        [Fact]
        public void ShareUploadAndComplete_FailWhileTheServiceIsDown_AndWhenItHasForgottenTheSession()
        {
            WelderixClient c = SignedIn();
            Assert.True(c.ShareUpload("folder", file, "a.txt"));

            // The asserts wait until after Run because the fixture is shared by the class. An
            // assert thrown while the server is stopped would leave the later tests without a
            // server.
            standIn.Dispose();
            bool uploadedWhileDown = c.ShareUpload("folder", file, "b.txt");
            bool completedWhileDown = c.ShareComplete(new WelderixShareEvent());
            standIn.Run();
            Assert.False(uploadedWhileDown);
            Assert.False(completedWhileDown);

            Assert.False(c.ShareUpload("folder", file, "b.txt"));
            Assert.False(c.ShareComplete(new WelderixShareEvent()));
            Assert.Equal("403", c.GetErrorCode());
        }

        [Fact]
        public void ShareComplete_RefusesNoUploadAndBadNumbers_AndSetsNoUrlForEmails()
        {
            WelderixClient c = SignedIn();
            // Nothing has been uploaded yet, so there is nothing to share.
            Assert.False(c.ShareComplete(new WelderixShareEvent()));

            c.ShareUpload("folder", file, "a.txt");
            Assert.False(c.ShareComplete(new WelderixShareEvent { DownloadLimit = "five" }));
            Assert.Equal("501", c.GetErrorCode());
            Assert.Equal("Bad downloadlimit", c.GetErrorMessage());
            Assert.False(c.ShareComplete(new WelderixShareEvent { ExpireDays = "ten" }));
            Assert.Equal("Bad expiredays", c.GetErrorMessage());

            WelderixShareEvent e = new WelderixShareEvent { EmailAdr = "someone@example.com" };
            Assert.True(c.ShareComplete(e));
            Assert.Null(e.ShareUrl);
        }

        [Fact]
        public void ShareDetails_GivesAnEntryPerFileWithWhatWasSent()
        {
            WelderixClient c = SignedIn();
            WelderixShareEvent e = Shared(c, "a.txt", "b c.txt");

            List<ShareDetails> details = Details(c, e.ShareId);
            Assert.Equal(new[] { "a.txt", "b c.txt" }, details.Select(d => d.FileName));
            // Each entry repeats the share's settings. Finished is false because the share is not
            // canceled, 10 days remain, and 0 downloads are below the limit of 5.
            Assert.All(details, d => { Assert.Equal("a comment", d.Comment); Assert.Equal("5", d.DownloadLimit); Assert.NotEmpty(d.ExpireTime); Assert.False(d.Finished); });
        }

        [Fact]
        public void ShareCancel_MarksTheShareCanceled_AndRefusesAnUnknownId()
        {
            WelderixClient c = SignedIn();
            WelderixShareEvent e = Shared(c, "a.txt");

            Assert.True(c.ShareCancel(e.ShareId));
            ShareDetails d = Details(c, e.ShareId).Single();
            Assert.True(d.SenderCanceled);
            Assert.True(d.Finished);
            Assert.False(c.ShareCancel("no-such-share"));
        }

        static string TestApp(params string[] args)
        {
            using (System.Diagnostics.Process p = StandIn.Start("TestApp.dll", args))
            {
                // The output is read to its end before waiting, so a full output pipe cannot block
                // the child while the test waits for it to exit.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void TestApp_SharesTheFileAndPrintsItsDetails()
        {
            string output = TestApp(Id, Password, "folder", file);

            // The first line is the share url and the second is the share id, made of word
            // characters.
            Assert.Matches(@"^http://localhost:3152/\S+\n\w+\n", output);
            Assert.Contains("FileName = " + Path.GetFileName(file) + "\n", output);
            // The details also list a file of this name, which TestApp shares beside the one
            // given.
            Assert.Contains("FileName = picture with spaces.jpg\n", output);
        }

        [Fact]
        public void TestApp_ReportsWrongArgumentsAndFailedAuth()
        {
            // Three arguments are one too few, and TestApp prints only this line.
            Assert.Equal("Invalid number of parms\n", TestApp(Id, Password, "folder"));
            Assert.StartsWith("Auth failed error code = 401\n", TestApp(Id, "wrong", "folder", file));
        }
    }
}
