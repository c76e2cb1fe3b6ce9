using System.Diagnostics;
using LfsHost;
using MinoTec;
using Xunit;

// Each test changes the process-wide working directory, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoTec.Tests
{
    // Each test runs the real InSimCode, as Main does, against the stand-in host on a free port, in a
    // working directory of its own. The constructor runs on a thread of its own, since it waits for
    // a key when the runner has a terminal; without one Console.ReadKey throws, which it logs, and
    // either way the connection stays open.
    public class BotTests : IDisposable
    {
        /// <summary>
        /// Port 0 makes the listener take a free port. The host reads that port back in its
        /// constructor, and WriteSettings puts it into settings.ini.
        /// </summary>
        readonly Host host = new Host(0);
        /// <summary>
        /// Kept so that a test can wait for the constructor's thread to finish.
        /// </summary>
        Thread bot;

        public BotTests()
        {
            // The bot reads and writes files/ relative to the working directory, so a new
            // temporary directory for each test keeps settings and logs from carrying over between
            // tests.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("minotec").FullName);
        }

        /// <summary>
        /// Stopping the listener and closing the stream ends the bot's connection. The bot's thread
        /// is a background thread, so it does not keep the process alive.
        /// </summary>
        public void Dispose() => host.Stop();

        void WriteSettings(string extraLines = "", bool consoleLog = false)
        {
            Directory.CreateDirectory("files");
            // A bool is written as True or False. extraLines come after the valid lines, so a
            // repeated key there follows the good value.
            File.WriteAllText("files/settings.ini", "IP = 127.0.0.1\nPort = " + host.Port + "\nPassword = secret\nConsoleLog = "
                + consoleLog + "\n" + extraLines);
        }

        // Starts the bot and returns what the host printed up to the version message and the layout
        // request that follows the start-up state reply, which come in either order.
        string Start(string extraLines = "", bool consoleLog = false)
        {
            WriteSettings(extraLines, consoleLog);
            // Without a terminal the constructor's log of the key error walks the connection list
            // while packets may add to it; what that throws ends the constructor as the log would.
            bot = new Thread(() => { try { new InSimCode(); } catch (InvalidOperationException) { } }) { IsBackground = true };
            bot.Start();
            // If "Loaded" arrives after the layout request, it is still in the queue and the
            // second wait takes it. Both outputs are joined so that callers see every line.
            string printed = host.WaitFor("TINY 20 (ReqI 255)");
            return printed.Contains("Loaded") ? printed : printed + host.WaitFor("Loaded");
        }

        /// <summary>
        /// Types chat as the given connection. The host sends it as an IS_MSO whose type is
        /// MSO_PREFIX when the text starts with the prefix. Returns the printed lines up to the one
        /// expected.
        /// </summary>
        string Say(int ucid, string text, string expected)
        {
            host.Command("say " + ucid + " " + text);
            return host.WaitFor(expected);
        }

        [Fact]
        public void StartConnectsWithTheSettingsAndAsksForState()
        {
            string printed = Start();

            // Flags 40 is ISF_MSO_COLS (8) plus ISF_MCI (32). The written settings.ini sets
            // neither interval nor prefix, so 500 and '!' come from InSimCode itself.
            Assert.Contains("ISI admin password 'secret', flags 40, interval 500, prefix '!'", printed);
            Assert.Contains("MST: /msg ^1|^3 InSim Version ^10.1a ^3Loaded", printed);
            foreach (int request in new[] { 7, 13, 14 })
                Assert.Contains("TINY " + request + " (ReqI 255)", printed);
            // The bot creates admins.ini empty when it is missing.
            Assert.Equal("", File.ReadAllText("files/admins.ini"));
        }

        [Fact]
        public void StartWithoutSettingsLogsTheInstructionsAndEnds()
        {
            // Runs the built bot as a separate process in the test's empty working directory. Its
            // input is redirected, so it cannot wait on a key press and must exit by itself within
            // 30 seconds.
            var bot = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { typeof(InSimCode).Assembly.Location }, RedirectStandardInput = true });

            Assert.True(bot.WaitForExit(30000));
            string[] log = File.ReadAllLines("files/insimError.log");
            Assert.Equal(5, log.Length);
            Assert.Contains("File 'settings.ini' is missing", log[0]);
        }

        [Fact]
        public void BadSettingsLinesAreLoggedAndTheValueKept()
        {
            // Adds a Port that cannot be parsed, after the valid Port, and an unknown key. Both
            // are logged, the first Port is kept, and the bot still connects, because Start waits
            // for its requests.
            Start("Port = abc\nVolume = 3\n");
            bot.Join(1000); // the constructor may still be logging that it cannot read a key

            string log = File.ReadAllText("files/insimError.log");
            Assert.Contains("Invalid Port at settings.ini, using " + host.Port, log);
            Assert.Contains("Invalid Parameter at settings.ini, ignoring it", log);
        }

        [Fact]
        public void NoHostListeningIsLogged()
        {
            // Stopping the host first leaves nothing listening, while host.Port still holds the
            // port chosen at construction, for the settings and for the expected message.
            host.Stop();
            WriteSettings();

            // Runs on the test thread, so the assertion below needs the constructor to return once
            // it has logged the failure.
            new InSimCode();

            Assert.Contains("Cannot connect to 127.0.0.1:" + host.Port, File.ReadAllText("files/insimError.log"));
        }

        [Fact]
        public void ConnectionsAreGreetedLoggedAndFollowed()
        {
            Start();

            // A join after start-up reaches the bot as an NCN with ReqI 0, so the bot greets the
            // connection. The welcome comes before the awaited track line, and the layout reads
            // None because the host has none yet.
            host.Command("join 3 bob Bob");
            Assert.Contains("MTC to 3: ^1|^3 Welcome ^2Bob", host.WaitFor("MTC to 3: ^1|^3 ^3Current track ^1Blackwood GP Track ^3and layout ^1None"));
            host.Command("join 4 ann Ann admin");
            host.WaitFor("MTC to 4: ^1|^3 Welcome Admin ^2Ann");
            // The bot must follow the rename (CPR) and the leave (CNL). The admin list then shows
            // the new nickname with the user name, and the log records Bob's disconnect.
            host.Command("rename 4 Anna");
            host.Command("leave 3");
            Say(4, "!admins", "MTC to 4: ^1|^3 Anna ^7(ann)");

            string log = File.ReadAllText("files/connections.log");
            Assert.Contains("Bob (bob) Connected", log);
            Assert.Contains("Bob (bob) Disconnected", log);
        }

        [Fact]
        public void StartUpConnectionsAreNotGreetedAndAdminsIniNamesAreAdmins()
        {
            // Bob joins before the bot connects. The host has no stream yet, so no NCN is sent,
            // and Bob reaches the bot only in the reply to its TINY_NCN request, which is not
            // greeted.
            host.Command("join 3 bob Bob");
            Directory.CreateDirectory("files");
            // The host does not flag carl as an admin, but this file lists him, so he is welcomed
            // as one.
            File.WriteAllText("files/admins.ini", "carl\n");
            Start();

            host.Command("join 4 carl Carl");
            Assert.DoesNotContain("Bob", host.WaitFor("MTC to 4: ^1|^3 Welcome Admin ^2Carl"));
            Say(3, "!kick x", "MTC to 3: ^1|^3 You are not an admin");
        }

        [Fact]
        public void CarPacketsFollowPlayersToTheirConnection()
        {
            Start();
            host.Command("join 3 ann Ann admin");
            host.Command("join 4 bea Bea admin");
            // A second NPL for the same PLID, then a takeover from UCID 3 to UCID 4, must cause no
            // packet error.
            host.Command("player 1 3 XRT");
            host.Command("player 1 3 XRT");
            host.Command("takeover 1 4");

            host.Command("say 4 !mypos");
            // 65536 position units make 1 m, so X reads 1. The reply goes to connection 4, which
            // now owns the player.
            host.Command("car 1 65536 0 0 0 0");
            Assert.DoesNotContain("packetError", host.WaitFor("MTC to 4: ^1|^3 ^3X ^11 ^3Y ^10"));

            host.Command("say 4 !mypos");
            // Once the player spectates, the earlier and the new !mypos requests must give no
            // "Someone else" line before the version reply.
            host.Command("spectate 1");
            host.Command("say 3 !mypos");
            Assert.DoesNotContain("Someone else", Say(3, "!version", "Current version"));
        }

        [Fact]
        public void LayoutsAreAnnouncedUnlessTheyAnswerTheRequest()
        {
            Start();
            host.Command("join 3 bob Bob");
            // An AXI with ReqI 0 is a load nobody asked for, so the bot announces it.
            host.Command("layout Drift 12");
            host.WaitFor("MST: /msg ^1|^3 Layout ^1Drift ^3loaded");

            // A track change makes the bot request the layout with ReqI 255. The AXI that answers
            // this request is not announced, and SO1 reads as South City Classic.
            host.Command("track SO1");
            host.WaitFor("TINY 20 (ReqI 255)");
            Assert.DoesNotContain("loaded", Say(3, "!track", "MTC to 3: ^1|^3 Current track ^1South City Classic ^3and layout ^1Drift"));

            // clear sends TINY_AXC (21). The bot announces the clear using the old layout name,
            // and afterwards !track reports None.
            host.Command("clear");
            host.WaitFor("MST: /msg ^1|^3 Layout ^1Drift ^3cleared");
            Say(3, "!track", "and layout ^1None");
        }

        [Fact]
        public void EveryoneHasHelpTrackVersionAdminsAndUnknownCommand()
        {
            Start();
            host.Command("join 3 bob Bob");

            Say(3, "!help", "MTC to 3: ^1|^3 !admins - Shows a list of all connected admins on the server");
            // An admin section of the help would arrive before the !track reply, so its absence
            // from this output shows that Bob gets none.
            Assert.DoesNotContain("Admin Commands", Say(3, "!track", "MTC to 3: ^1|^3 Current track ^1Blackwood GP Track ^3and layout ^1None"));
            Say(3, "!version", "MTC to 3: ^1|^3 Current version is ^10.1a ^3made by ^1MineLor");
            Say(3, "!admins", "MTC to 3: ^1|^3 There are currently no admins online");
            // A word that only begins with a known command is still unknown.
            Say(3, "!VERSIONS", "MTC to 3: ^1|^3 Unknown Command. Use ^7!help ^3for more info.");
        }

        [Fact]
        public void AdminsGetTheAdminHelpAndAreCounted()
        {
            Start();
            host.Command("join 3 ann Ann admin");

            Say(3, "!help", "MTC to 3: ^1|^3 ^7Admin Commands:");
            // With one admin the reply uses the singular wording; with more it gives the count.
            Say(3, "!admins", "MTC to 3: ^1|^3 There is currently one admin online");
            host.Command("join 4 bea Bea admin");
            Say(3, "!admins", "MTC to 3: ^1|^3 There are currently 2 admins online");
        }

        [Fact]
        public void AdminCommandsReachAdminsAndTheHost()
        {
            Start();
            host.Command("join 3 ann Ann admin");
            host.Command("join 4 bea Bea admin");
            host.Command("join 5 carl Carl");
            // Waiting for Carl's join information here keeps it out of the chat output checked
            // below.
            host.WaitFor("MTC to 5: ^1|^3 ^3Current track");

            // Admin chat goes to every admin, the sender included, but not to Carl.
            string chat = Say(3, "!ac hello all", "MTC to 4: ^1|^3 Admin Chat: Ann ^7: ^2hello all");
            Assert.Contains("MTC to 3: ^1|^3 Admin Chat: Ann ^7: ^2hello all", chat);
            Assert.DoesNotContain("MTC to 5", chat);
            Say(3, "!spec_all", "MST: /msg ^1|^3 Everyone has been spectated");
            Say(3, "!lfscmd Laps 5", "MST: /Laps 5");
            Say(3, "!kick Carl", "MST: /kick Carl");
            // In !ban the days come first, but in the /ban command that is sent they come last.
            Say(3, "!ban 2 carl", "MST: /ban carl 2");
        }

        [Fact]
        public void AdminCommandsRefuseNonAdminsAdminsBadFormatsAndUnknownNames()
        {
            Start();
            host.Command("join 3 ann Ann admin");
            host.Command("join 5 carl Carl");

            foreach (string command in new[] { "!ac hi", "!spec_all", "!lfscmd laps 5", "!kick ann", "!ban 1 ann", "!mypos" })
                Say(5, command, "MTC to 5: ^1|^3 You are not an admin");
            Say(3, "!lfscmd kick carl", "MTC to 3: ^1|^3 This command is not allowed to be executed");
            // Names match the user name in any letter case, and the reply uses the nickname.
            Say(3, "!kick ANN", "MTC to 3: ^1|^3 ^7Ann ^3is an admin, so you can't kick him");
            Say(3, "!ban 1 ann", "MTC to 3: ^1|^3 ^7Ann ^3is an admin, so you can't ban him");
            Say(3, "!kick", "MTC to 3: ^1|^3 Invalid Format. ^7!kick [username]");
            Say(3, "!ban carl", "MTC to 3: ^1|^3 Invalid Format. ^7!ban [days] [username]");
            Say(3, "!kick nobody", "MTC to 3: ^1|^3 nobody ^3not found");
            Say(3, "!ban 1 nobody", "MTC to 3: ^1|^3 nobody ^3not found");
        }

        [Fact]
        public void OwnerMakesAdminsAndOthersAreRefused()
        {
            Start();
            // Connection 3 has the user name that the bot accepts as the owner for !makeadmin.
            host.Command("join 3 MineLor Mine");
            host.Command("join 4 bob Bob");

            Say(4, "!makeadmin bob", "MTC to 4: ^1|^3 You are not the god");
            Say(3, "!makeadmin bob", "MST: /msg ^1|^3 Bob ^1is now an Admin");
            // Bob is now an admin, so !kick passes the admin check and fails only on the unknown
            // name.
            Say(4, "!kick x", "MTC to 4: ^1|^3 x ^3not found");
            Assert.Equal(new[] { "bob" }, File.ReadAllLines("files/admins.ini"));
        }

        [Fact]
        public void MyPosAnswersWithTheNextCarPacketForFiveSeconds()
        {
            Start();
            host.Command("join 3 ann Ann admin");
            host.Command("player 1 3 XRT");
            host.Command("join 4 bea Bea admin");
            host.Command("player 2 4 FBM");
            // Bea asks for her position and leaves before any car packet, so her request has no
            // connection left to answer.
            host.Command("say 4 !mypos");
            host.Command("leave 4");

            host.Command("say 3 !mypos");
            // X is 655360/65536 = 10 m and Y is -1310720/65536 = -20 m. Speed 16384 is
            // 16384*100/32768 = 50 m/s, which is 180 km/h. Heading 16384 out of a 65536 turn is 90
            // degrees.
            host.Command("car 1 655360 -1310720 16384 0 16384");
            string reply = host.WaitFor("MTC to 3: ^1|^3 ^3Speed ^1180 ^3Angle ^190");
            // WaitFor joins lines with AppendLine, so line endings are normalised first. The
            // trailing \n checks that the position text ends its line.
            Assert.Contains("MST: /rcm Your Position is: 10, -20\n", reply.ReplaceLineEndings("\n"));
            Assert.Contains("MST: /rcm_ply ann", reply);
            Assert.Contains("MTC to 3: ^1|^3 ^3X ^110 ^3Y ^1-20", reply);
            // The bot clears the message after five seconds. The wait allows two seconds more.
            host.WaitFor("MST: /rcc_ply ann", 7000);
        }

        [Fact]
        public void PacketErrorsAreLoggedToFileConsoleAndAdmins()
        {
            var console = new StringWriter();
            // Console.SetOut applies to the whole process, so the host's own prints also land in
            // this writer. ConsoleLog True makes the bot write its errors here.
            Console.SetOut(console);
            Start(consoleLog: true);
            host.Command("join 3 ann Ann admin");

            // UCID 9 never joined, so the CNL for it fails in the bot's handler and is reported to
            // the admins.
            host.Command("leave 9");
            Assert.DoesNotContain("There was a connections", host.WaitFor("MTC to 3: ^1|^3 There was a packetError : CNL - "));
            Say(3, "!version", "Current version"); // the file is written after the chat line

            // Each entry in the file starts with two words without spaces before ": CNL - ".
            Assert.Matches(@"^\S+ \S+: CNL - ", File.ReadAllText("files/packetError.log"));
            Assert.Contains("packetError: CNL - ", console.ToString());
        }
    }
}
