/*
 * Runs a console bot that connects to a Live for Speed server over InSim, tracks who is connected
 * and driving, and answers chat commands that start with '!'. The constructor drives start-up: it
 * makes sure the data folder and files exist, reads settings.ini, binds packet handlers, connects,
 * and asks the server to resend state, connections and players. After that, packet handlers keep
 * two dictionaries current, connections by UCID and players by PLID, and the chat handler reads
 * both. A pending "!mypos" request is held in two fields that the chat handler sets and the
 * car-information handler answers and clears. Errors from settings, packets and the library are
 * written through LogTextToFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

using System.IO;
using System.Diagnostics;
using InSimDotNet;
using InSimDotNet.Packets;

namespace MinoTec
{
    class Program
    {
        /// <summary>
        /// Everything, including the wait for a key press, runs inside the InSimCode constructor,
        /// so Main returns and the process ends only after that key is pressed or start-up fails.
        /// </summary>
        static void Main()
        {
            InSimCode myLFSHostBot = new InSimCode();
        }
    }

    public class InSimCode
    {
        /// <summary>
        /// Relative folder that holds settings.ini, admins.ini and every .log file, so it resolves
        /// against the current working directory.
        /// </summary>
        const string DataFolder = "files";
        const string InSim_Version = "0.1a";

        InSim insim;

        /// <summary>
        /// One entry per connection, keyed by UCID. It is filled by connection packets and emptied
        /// by leave packets.
        /// </summary>
        Dictionary<byte, Connections> _connections = new Dictionary<byte, Connections>();
        /// <summary>
        /// One entry per player in a car, keyed by PLID. Each entry points back to its connection
        /// through UCID, which GetConnection follows.
        /// </summary>
        Dictionary<byte, Players> _players = new Dictionary<byte, Players>();

        /// <summary>
        /// Each entry is an admin if either flag is set: IsAdmin comes from the server's join
        /// packet, and IsCustomAdmin from a listing in admins.ini.
        /// </summary>
        class Connections
        {
            public byte UCID;
            public string UName;
            public string PName;
            public bool IsAdmin;
            public bool IsCustomAdmin;
        }

        class Players
        {
            public byte UCID;
            public byte PLID;
            public string PName;
            public string CName;
        }

        /// <summary>
        /// Default values, used when settings.ini leaves a key out or gives it a value that cannot
        /// be read.
        /// </summary>
        string IPAddress = "127.0.0.1";
        ushort InSimPort = 29999;
        string AdminPW = string.Empty;
        bool ConsoleLog = false;

        string TrackName = "None";
        string LayoutName = "None";

        /// <summary>
        /// Whitelist for !lfscmd. The first argument must equal one of these entries after
        /// lower-casing, or nothing is sent to the server.
        /// </summary>
        string[] AllowedAdminCommand = new string[] { "restart", "end", "track", "weather", "laps", "wind", "msg", "spec", "pitlane" };

        /// <summary>
        /// A pending !mypos request. AskedPosUCID holds 255 whenever no request has been answered
        /// yet or the last one was cleared.
        /// </summary>
        bool AskedPosition = false;
        byte AskedPosUCID = 255;

        /// <summary>
        /// The steps run in a fixed order: the folder must exist before any log file is written,
        /// settings must be loaded before connecting, and insim must be connected before
        /// MessageToAll. Console.ReadKey then keeps the object alive while packets are handled.
        /// </summary>
        public InSimCode()
        {
            try
            {
                CheckFilesExistant();
                LoadInSimSettings();

                Console.WriteLine("Connecting to " + IPAddress + ":" + InSimPort);
                InitializeInSim();
                Console.WriteLine("InSim Connected!");
                MessageToAll("InSim Version ^1" + InSim_Version + " ^3Loaded");

                Console.WriteLine("Press any key to exit...");
                Console.WriteLine("");
                Console.ReadKey(true);
            }
            catch (InSimException e)
            {
                // Any start-up failure ends here. Only the message is logged and the constructor
                // returns, so Main exits.
                LogTextToFile("insimError",e.Message);
            }
            catch (Exception e)
            {
                LogTextToFile("insimError", e.Message);
            }
        }

        private void LoadInSimSettings()
        {
            StreamReader sr = new StreamReader(DataFolder + "/settings.ini");
            string ln;

            while ((ln = sr.ReadLine()) != null)
            {
                string[] split = ln.Split(' ');
                if (split[0] == "IP")
                {
                    try
                    {
                        IPAddress = split[2];
                    }
                    catch
                    {
                        LogTextToFile("insimError", "Invalid IP at settings.ini, using " + IPAddress);
                    }
                }
                else if (split[0] == "Port")
                {
                    try
                    {
                        InSimPort = Convert.ToUInt16(split[2]);
                    }
                    catch
                    {
                        LogTextToFile("insimError","Invalid Port at settings.ini, using " + InSimPort);
                    }
                }
                else if (split[0] == "Password")
                {
                    try
                    {
                        AdminPW = split[2];
                    }
                    catch
                    {
                        LogTextToFile("insimError","Invalid Admin Password at settings.ini");
                    }
                }
                else if (split[0] == "ConsoleLog")
                {
                    try
                    {
                        // ConsoleLog only takes effect from this line on, so errors logged for
                        // earlier lines in the file are not echoed to the console.
                        ConsoleLog = Convert.ToBoolean(split[2]);
                    }
                    catch
                    {
                        LogTextToFile("insimError", "Invalid ConsoleLog value at settings.ini");
                    }
                }
                else
                    LogTextToFile("insimError","Invalid Parameter at settings.ini, ignoring it");
            }

            sr.Close();
        }

        /// <summary>
        /// Handlers are bound before Initialize so that replies to the three requests below are
        /// caught. With ISF_MCI and Interval 500, car-information packets arrive every 500 ms. The
        /// '!' prefix makes such chat lines arrive as MSO_PREFIX.
        /// </summary>
        private void InitializeInSim()
        {
            insim = new InSim();

            insim.Bind<IS_NCN>(OnConnectionJoin);
            insim.Bind<IS_CNL>(OnConnectionLeave);
            insim.Bind<IS_NPL>(OnPlayerJoin);
            insim.Bind<IS_PLL>(OnPlayerSpectate);
            insim.Bind<IS_CPR>(OnPlayerRename);
            insim.Bind<IS_TOC>(OnPlayerTakeOver);
            insim.Bind<IS_MSO>(OnMessageReceive);
            insim.Bind<IS_STA>(OnStateChange);
            insim.Bind<IS_AXI>(OnAutocrossInformation);
            insim.Bind<IS_TINY>(OnTinyReceived);
            insim.Bind<IS_MCI>(OnCarInformation);
            // The library's errors go to insimError.log rather than being thrown to the caller.
            insim.InSimError += onInSimError;

            insim.Initialize(new InSimSettings()
            {
                Host = IPAddress,
                Port = InSimPort,
                Admin = AdminPW,
                Flags = InSimFlags.ISF_MCI | InSimFlags.ISF_MSO_COLS,
                Interval = 500,
                Prefix = '!'
            });
            // Request for state info packet referesh
            insim.Send(new IS_TINY
            {
                SubT = TinyType.TINY_SST,
                ReqI = 255
            });
            // Request for conection info packet referesh
            insim.Send(new IS_TINY
            {
                SubT = TinyType.TINY_NCN,
                ReqI = 255
            });
            // Request for player info packet referesh
            insim.Send(new IS_TINY
            {
                SubT = TinyType.TINY_NPL,
                ReqI = 255
            });
        }

        /// <summary>
        /// The admins file is created empty so that GetUserAdmin and !makeadmin can always open it.
        /// A missing settings file stops the process right after the instructions are written to
        /// insimError.log.
        /// </summary>
        private void CheckFilesExistant()
        {
            if (!Directory.Exists(DataFolder)) Directory.CreateDirectory(DataFolder);

            if (!File.Exists(DataFolder + "/admins.ini"))
            {
                FileStream fs = File.Create(DataFolder + "/admins.ini");
                fs.Close();
            }

            if (!File.Exists(DataFolder + "/settings.ini"))
            {
                LogTextToFile("insimError", "File 'settings.ini' is missing from files folder. Create it with the following information.");
                LogTextToFile("insimError", "IP = [SERVER IP] (Usually 127.0.0.1)");
                LogTextToFile("insimError", "Port = [INSIM PORT] (Usually 29999)");
                LogTextToFile("insimError", "Password = [ADMIN PASSWORD]");
                LogTextToFile("insimError", "ConsoleLog = [true/false] (Log information to Console)");
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Appends one timestamped line to the named file by reading the whole file and writing it
        /// back with the new line added. By default the text is also sent to connected admins.
        /// Connection logging passes false to keep that traffic out of admin chat.
        /// </summary>
        private void LogTextToFile(string file,string text, bool AdminMessage = true)
        {
            if (ConsoleLog)
                Console.WriteLine(file + ": {0}", text);

            // During start-up there are no connections yet, so MessageToAdmins sends nothing even
            // though insim is still null.
            if (AdminMessage)
                MessageToAdmins("There was a "+file+" : " + text);

            if (!File.Exists(DataFolder + "/"+file+".log"))
            {
                FileStream fs = File.Create(DataFolder + "/" + file + ".log");
                fs.Close();
            }

            StreamReader sr = new StreamReader(DataFolder + "/" + file + ".log");
            string getText = sr.ReadToEnd();

            sr.Close();

            StreamWriter sw = new StreamWriter(DataFolder + "/" + file + ".log");
            sw.WriteLine(getText + DateTime.Now + ": " + text);
            sw.Flush();
            sw.Close();
        }

        private void MessageToAll(string Message)
        {
            insim.Send("/msg ^1|^3 " + Message);
        }

        /// <summary>
        /// The library's Send overload with a UCID and a PLID of 0 delivers the text to that one
        /// connection only, prefixed with the same colour marker as the other messages.
        /// </summary>
        private void MessageToUCID(byte UCID, string Message)
        {
            insim.Send(UCID, 0, "^1|^3 " + Message);
        }

        /// <summary>
        /// Connections with an empty username are skipped even if they hold admin rights. The
        /// !admins listing applies the same rule.
        /// </summary>
        private void MessageToAdmins(string Message)
        {
            foreach (Connections c in _connections.Values)
            {
                if (IsConnectionAdmin(c) && c.UName != "")
                    insim.Send(c.UCID, 0, "^1|^3 " + Message);
            }
        }

        /// <summary>
        /// Needs an exact, case-sensitive match of a whole line against the username. An empty file
        /// returns false.
        /// </summary>
        private bool GetUserAdmin(string Username)
        {
            StreamReader sr = new StreamReader(DataFolder + "/admins.ini");
            string ln;

            while ((ln = sr.ReadLine()) != null)
            {
                if (ln == Username)
                {
                    sr.Close();
                    return true;
                }
            }

            sr.Close();
            return false;
        }

        private bool IsConnectionAdmin(Connections CurrentConnection)
        {
            if (CurrentConnection.IsAdmin || CurrentConnection.IsCustomAdmin)
                return true;

            return false;
        }

        /// <summary>
        /// Returns null when the PLID is unknown. It throws KeyNotFoundException if the player's
        /// UCID has no connection entry, which callers catch as a packet error.
        /// </summary>
        private Connections GetConnection(byte PLID)
        {
            Players _player;
            if (_players.TryGetValue(PLID, out _player))
            {
                return _connections[_player.UCID];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The /rcm command sets the message text and /rcm_ply shows it to that username. A
        /// one-shot System.Timers.Timer sends the clear command after Duration milliseconds on a
        /// thread-pool thread, separate from the packet handlers.
        /// </summary>
        private void SendRCMToUsername(string Username, string Text, int Duration)
        {
            insim.Send("/rcm " + Text);
            insim.Send("/rcm_ply " + Username);
            Timer aTimer = new Timer();
            aTimer.Interval = Duration;
            aTimer.Elapsed += (d,e) => ClearRCMFromUsername(Username);
            aTimer.AutoReset = false;
            aTimer.Start();
        }

        private void ClearRCMFromUsername(string Username)
        {
            insim.Send("/rcc_ply " + Username);
        }

        /// <summary>
        /// Returns the smaller angle between two headings in whole degrees, 0 to 180. For example,
        /// 8192 and 57344 become 45 and 315, giving a raw difference of 270. Because heading1 is
        /// under 180, heading2 becomes -45 and the result is 45 - (-45) = 90.
        /// </summary>
        private int AbsoluteAngleDifference(int heading1, int heading2)
        {
            // Headings arrive in 0..65535 units, where 65536 is one full turn; they are turned
            // into whole degrees, 0..359.
            heading1 = heading1 * 360 / 65536;
            heading2 = heading2 * 360 / 65536;

            int diff = Math.Abs(heading1 - heading2);

            // For example, 16384 and 49152 become 90 and 270, and their difference of 180 is
            // returned here unchanged.
            if (diff <= 180)
                return diff;

            if (heading1 < 180)
            {
                heading2 -= 360;
                return heading1 - heading2;
            }
            else
            {
                heading1 -= 360;
                return heading2 - heading1;
            }
        }

        /// <summary>
        /// Replies to the start-up TINY_NCN request carry a nonzero ReqI, so only live joins (ReqI
        /// 0) get the welcome lines. Every join, requested or live, is logged. A duplicate UCID
        /// makes Add throw, and the join is logged as a packetError instead.
        /// </summary>
        void OnConnectionJoin(InSim insim, IS_NCN NCN)
        {
            try
            {
                _connections.Add(NCN.UCID, new Connections()
                {
                    UCID = NCN.UCID,
                    UName = NCN.UName,
                    PName = NCN.PName,
                    IsAdmin = NCN.Admin,
                    IsCustomAdmin = GetUserAdmin(NCN.UName)
                });

                if (NCN.ReqI == 0)
                {
                    if (IsConnectionAdmin(_connections[NCN.UCID]))
                        MessageToUCID(NCN.UCID,"Welcome Admin ^2" + NCN.PName);
                    else
                        MessageToUCID(NCN.UCID, "Welcome ^2" + NCN.PName);

                    // TrackName is whatever the last state packet set. It stays "None" until one
                    // has arrived.
                    MessageToUCID(NCN.UCID, "^3Current track ^1" + TrackHelper.GetFullTrackName(TrackName) + " ^3and layout ^1" + LayoutName);
                }

                LogTextToFile("connections",NCN.PName + " (" + NCN.UName + ") Connected",false);
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError","NCN - " + e.Message);
            }
        }

        /// <summary>
        /// An unknown UCID throws before Remove and is logged. Player entries that belong to this
        /// UCID are not touched here; they are removed by OnPlayerSpectate.
        /// </summary>
        void OnConnectionLeave(InSim insim, IS_CNL CNL)
        {
            try
            {
                LogTextToFile("connections", _connections[CNL.UCID].PName + " (" + _connections[CNL.UCID].UName + ") Disconnected",false);
                _connections.Remove(CNL.UCID);

                // A leaving asker's position request ends with him, so a later connection that
                // gets the same UCID is not answered in his place.
                if (AskedPosUCID == CNL.UCID)
                    AskedPosition = false;
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "CNL - " + e.Message);
            }
        }

        /// <summary>
        /// A known PLID is updated in place rather than replaced, so the existing entry object
        /// keeps its identity. Otherwise a new entry is added.
        /// </summary>
        void OnPlayerJoin(InSim insim, IS_NPL NPL)
        {
            try
            {
                if (_players.ContainsKey(NPL.PLID))
                {
                    _players[NPL.PLID].UCID = NPL.UCID;
                    _players[NPL.PLID].PLID = NPL.PLID;
                    _players[NPL.PLID].PName = NPL.PName;
                    _players[NPL.PLID].CName = NPL.CName;
                }
                else
                {
                    _players.Add(NPL.PLID, new Players() 
                    { 
                        UCID = NPL.UCID,
                        PLID = NPL.PLID,
                        PName = NPL.PName,
                        CName = NPL.CName
                    });
                }
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "NPL - " + e.Message);
            }
        }

        /// <summary>
        /// Removing an unknown PLID returns false without throwing, so nothing reaches the catch in
        /// that case.
        /// </summary>
        void OnPlayerSpectate(InSim insim, IS_PLL PLL)
        {
            try
            {
                _players.Remove(PLL.PLID);
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "PLL - " + e.Message);
            }
        }

        /// <summary>
        /// The new name is copied to the connection and to every player entry that shares its UCID,
        /// so later messages use the current name.
        /// </summary>
        void OnPlayerRename(InSim insim, IS_CPR CPR)
        {
            try
            {
                _connections[CPR.UCID].PName = CPR.PName;

                foreach (Players p in _players.Values)
                    if (p.UCID == CPR.UCID)
                        p.PName = CPR.PName;
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "CPR - " + e.Message);
            }
        }

        /// <summary>
        /// The car keeps its PLID but changes owner. The name comes from the new owner's
        /// connection, so an unknown PLID or new UCID throws and is logged.
        /// </summary>
        void OnPlayerTakeOver(InSim insim, IS_TOC TOC)
        {
            try
            {
                _players[TOC.PLID].UCID = TOC.NewUCID;
                _players[TOC.PLID].PName = _connections[TOC.NewUCID].PName;
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "TOC - " + e.Message);
            }
        }

        /// <summary>
        /// Only prefix messages are handled. TextStart skips the sender-name part of Msg. Only the
        /// first word is lower-cased, and the arguments keep the case they were typed in. Any
        /// exception in a command, such as an unknown sender UCID, is logged as an MSO packetError.
        /// </summary>
        void OnMessageReceive(InSim insim, IS_MSO MSO)
        {
            try
            {
                if (MSO.UserType == UserType.MSO_PREFIX)
                {
                    string msgstr = MSO.Msg.Substring(MSO.TextStart, MSO.Msg.Length - MSO.TextStart);
                    string[] parts = msgstr.Split(' ');

                    parts[0] = parts[0].ToLower();

                    switch (parts[0])
                    {
                        case "!help":
                            MessageToUCID(MSO.UCID, "^7Help Page:");
                            MessageToUCID(MSO.UCID, "!help - Shows this message");
                            MessageToUCID(MSO.UCID, "!track - Shows current track and layout name");
                            MessageToUCID(MSO.UCID, "!version - Shows current version of the insim");
                            MessageToUCID(MSO.UCID, "!admins - Shows a list of all connected admins on the server");
                            if (IsConnectionAdmin(_connections[MSO.UCID]))
                            {
                                MessageToUCID(MSO.UCID, "^7Admin Commands:");
                                MessageToUCID(MSO.UCID, "!ac [text] - Admin Chat");
                                MessageToUCID(MSO.UCID, "!spec_all - Spectates Everyone");
                                MessageToUCID(MSO.UCID, "!lfscmd [command] [extra parameters] - Executes lfs command");
                                MessageToUCID(MSO.UCID, "!makeadmin [username] - Makes selected username an Admin");
                                MessageToUCID(MSO.UCID, "!kick [username] - Kicks selected username");
                                MessageToUCID(MSO.UCID, "!ban [days] [username] - Bans selected username");
                                MessageToUCID(MSO.UCID, "!mypos - Shows you the position, X, Y, speed and angle");
                            }
                            break;
                        case "!track":
                            MessageToUCID(MSO.UCID, "Current track ^1" + TrackHelper.GetFullTrackName(TrackName) + " ^3and layout ^1" + LayoutName);
                            break;
                        case "!version":
                            MessageToUCID(MSO.UCID, "Current version is ^1" + InSim_Version + " ^3made by ^1MineLor");
                            break;
                        case "!admins":
                            int num_admins = 0;
                            foreach (Connections c in _connections.Values)
                            {
                                if (IsConnectionAdmin(c) && c.UName != "")
                                    {
                                        num_admins++;
                                        MessageToUCID(MSO.UCID, c.PName + " ^7(" + c.UName + ")");
                                    }
                            }

                            if (num_admins == 0)
                                MessageToUCID(MSO.UCID, "There are currently no admins online");
                            else if (num_admins == 1)
                                MessageToUCID(MSO.UCID, "There is currently one admin online");
                            else
                                MessageToUCID(MSO.UCID, "There are currently " + num_admins + " admins online");
                            break;
                        case "!ac":
                            if (IsConnectionAdmin(_connections[MSO.UCID]))
                            {
                                if (parts.Length == 1)
                                {
                                    MessageToUCID(MSO.UCID, "Invalid Format. ^7!ac [text]");
                                    break;
                                }

                                    // Cuts the command word and one space. "!ac hi all" becomes
                                    // "hi all", and "!ac " with a trailing space passes the length
                                    // check with an empty text.
                                    string sendtext = msgstr.Remove(0, parts[0].Length + 1);
                                    MessageToAdmins("Admin Chat: " + _connections[MSO.UCID].PName + " ^7: ^2" + sendtext);
                            }
                            else
                                MessageToUCID(MSO.UCID, "You are not an admin");
                            break;
                        case "!spec_all":
                            if(IsConnectionAdmin(_connections[MSO.UCID]))
                            {
                                // Sends two /cars commands in this order, first narrowing the
                                // allowed list and then setting a wider one. The announcement
                                // follows without any check of the result.
                                insim.Send("/cars UF1");
                                insim.Send("/cars XRG+LX4+LX6+RB4+XRT+RAC+FZ5");
                                MessageToAll("Everyone has been spectated");
                            }
                            else
                                MessageToUCID(MSO.UCID, "You are not an admin");
                            break;
                        case "!lfscmd":
                            if (IsConnectionAdmin(_connections[MSO.UCID]))
                            {
                                if (parts.Length == 1)
                                {
                                    MessageToUCID(MSO.UCID, "Invalid Format. ^7!lfscmd [command] [extra parameters(optional)]");
                                    break;
                                }

                                bool sent = false;

                                // The whitelist check lower-cases the argument, but parts[1] is
                                // sent as typed.
                                for (byte b = 0; b < AllowedAdminCommand.Length; b++)
                                {
                                    if (AllowedAdminCommand[b] == parts[1].ToLower())
                                    {
                                        if (parts.Length == 2)
                                            insim.Send("/" + parts[1]);
                                        else
                                        {
                                            // For "!lfscmd laps 5", the removal is 7 + 4 + 2 = 13
                                            // characters, leaving "5", so "/laps 5" is sent.
                                            string sendtext = msgstr.Remove(0, parts[0].Length + parts[1].Length + 2);
                                            insim.Send("/" + parts[1] + " " + sendtext);
                                        }

                                        sent = true;
                                        break;
                                    }
                                }

                                if (!sent)
                                    MessageToUCID(MSO.UCID,"This command is not allowed to be executed");
                            }
                            else
                                MessageToUCID(MSO.UCID, "You are not an admin");
                            break;
                        case "!makeadmin":
                            // Only one fixed username may grant admin rights. The target must be
                            // connected now, and the comparison of names ignores case.
                            if (_connections[MSO.UCID].UName.ToLower() == "minelor")
                            {
                                if (parts.Length == 1)
                                {
                                    MessageToUCID(MSO.UCID, "Invalid Format. ^7!makeadmin [username]");
                                    break;
                                }

                                string sendtext = msgstr.Remove(0, parts[0].Length + 1);
                                bool sent = false;
                                foreach (Connections c in _connections.Values)
                                {
                                    if (c.UName.ToLower() == sendtext.ToLower())
                                    {
                                        if (IsConnectionAdmin(c))
                                            MessageToUCID(MSO.UCID, "^7"+c.PName + " ^3is already an admin");
                                        else
                                        {
                                            c.IsCustomAdmin = true;

                                            // Appends the connection's UName as reported by the
                                            // server, so the later case-sensitive check in
                                            // GetUserAdmin matches on rejoin. WriteLine ends each
                                            // entry with a newline, so the next append starts on a
                                            // fresh line.
                                            StreamReader sr = new StreamReader(DataFolder + "/admins.ini");
                                            string sread = sr.ReadToEnd();
                                            sr.Close();

                                            StreamWriter sw = new StreamWriter(DataFolder + "/admins.ini");
                                            sw.WriteLine(sread + c.UName);
                                            sw.Flush();
                                            sw.Close();
                                            MessageToAll(c.PName + " ^1is now an Admin");
                                        }
                                        sent = true;
                                        break;
                                    }
                                }

                                if(!sent)
                                    MessageToUCID(MSO.UCID, sendtext + " ^3not found");
                            }
                            else
                                MessageToUCID(MSO.UCID, "You are not the god");
                            break;
                        case "!kick":
                            if (IsConnectionAdmin(_connections[MSO.UCID]))
                            {
                                if (parts.Length == 1)
                                {
                                    MessageToUCID(MSO.UCID, "Invalid Format. ^7!kick [username]");
                                    break;
                                }

                                // The text after "!kick " must be one connected username. It is
                                // sent to /kick as typed, and admins cannot be kicked this way.
                                string sendtext = msgstr.Remove(0, parts[0].Length + 1);
                                bool sent = false;
                                foreach (Connections c in _connections.Values)
                                {
                                    if (c.UName.ToLower() == sendtext.ToLower())
                                    {
                                        if (IsConnectionAdmin(c))
                                            MessageToUCID(MSO.UCID, "^7"+c.PName + " ^3is an admin, so you can't kick him");
                                        else
                                            insim.Send("/kick " + sendtext);

                                        sent = true;
                                        break;
                                    }
                                }

                                if (!sent)
                                    MessageToUCID(MSO.UCID, sendtext + " ^3not found");
                            }
                            else
                                MessageToUCID(MSO.UCID, "You are not an admin");
                            break;
                        case "!ban":
                            if (IsConnectionAdmin(_connections[MSO.UCID]))
                            {
                                if (parts.Length < 3)
                                {
                                    MessageToUCID(MSO.UCID, "Invalid Format. ^7!ban [days] [username]");
                                    break;
                                }

                                // For "!ban 3 bob", the removal is 4 + 1 + 2 = 7 characters,
                                // leaving "bob", and "/ban bob 3" is sent. The days value in
                                // parts[1] is passed through unchecked.
                                string sendtext = msgstr.Remove(0, parts[0].Length + parts[1].Length + 2);

                                bool sent = false;
                                foreach (Connections c in _connections.Values)
                                {
                                    if (c.UName.ToLower() == sendtext.ToLower())
                                    {
                                        if (IsConnectionAdmin(c))
                                            MessageToUCID(MSO.UCID, "^7"+c.PName + " ^3is an admin, so you can't ban him");
                                        else
                                            insim.Send("/ban " + sendtext + " " + parts[1]);

                                        sent = true;
                                        break;
                                    }
                                }

                                if (!sent)
                                    MessageToUCID(MSO.UCID, sendtext + " ^3not found");
                            }
                            else
                                MessageToUCID(MSO.UCID, "You are not an admin");
                            break;
                        case "!mypos":
                            if (IsConnectionAdmin(_connections[MSO.UCID]))
                            {
                                // Only one position request can be pending at a time because a
                                // single UCID is stored; a second admin is refused until the next
                                // car packet answers the first, unless the first asker has no car
                                // left to answer with and his request gives way.
                                if (AskedPosition && _players.Values.Any(p => p.UCID == AskedPosUCID))
                                {
                                    MessageToUCID(MSO.UCID, "Someone else already wants his position, please try again.");
                                    break;
                                }

                                // Only marks the request. The answer is sent from OnCarInformation
                                // once a car packet includes a car owned by this UCID, so an admin
                                // with no car in the race gets no answer.
                                AskedPosUCID = MSO.UCID;
                                AskedPosition = true;

                            }
                            else
                                MessageToUCID(MSO.UCID, "You are not an admin");
                            break;
                        default:
                            MessageToUCID(MSO.UCID, "Unknown Command. Use ^7!help ^3for more info.");
                            break;
                    }
                }
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "MSO - " + e.Message);
            }
        }

        /// <summary>
        /// The first state packet always differs from the initial "None" and triggers the layout
        /// request. ReqI 255 marks the reply as requested, so OnAutocrossInformation updates the
        /// name without announcing it.
        /// </summary>
        void OnStateChange(InSim insim, IS_STA STA)
        {
            try
            {
                if (TrackName != STA.Track)
                {
                    TrackName = STA.Track;
                    // Request for autocross packet referesh
                    insim.Send(new IS_TINY
                    {
                        SubT = TinyType.TINY_AXI,
                        ReqI = 255
                    });
                }
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "STA - " + e.Message);
            }
        }

        void OnAutocrossInformation(InSim insim, IS_AXI AXI)
        {
            try
            {
                // A packet with no objects leaves LayoutName unchanged. The announcement is made
                // only for unrequested packets, where ReqI is 0.
                if (AXI.NumO != 0)
                {
                    LayoutName = AXI.LName;
                    if (AXI.ReqI == 0)
                        MessageToAll("Layout ^1" + LayoutName + " ^3loaded");
                }
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "AXI - " + e.Message);
            }
        }

        /// <summary>
        /// Of all TINY packets, only a layout-cleared notice is handled. Its announcement is sent
        /// only when a layout name was known.
        /// </summary>
        void OnTinyReceived(InSim insim, IS_TINY TINY)
        {
            if (TINY.SubT == TinyType.TINY_AXC)
            {
                try
                {
                    if (LayoutName != "None")
                        MessageToAll("Layout ^1" + LayoutName + " ^3cleared");

                    LayoutName = "None";
                }
                catch (System.Exception e)
                {
                    LogTextToFile("packetError", "AXC - " + e.Message);
                }
            }
        }

        /// <summary>
        /// Speed and angle are worked out for every known car in each packet, while a reply is sent
        /// only to the pending asker. Cars whose PLID is not in _players are skipped.
        /// </summary>
        void OnCarInformation(InSim insim, IS_MCI MCI)
        {
            try
            {
                foreach (CompCar car in MCI.Info)
                {
                    Players _player;
                    if (_players.TryGetValue(car.PLID, out _player))
                    {
                        Connections _connection = GetConnection(car.PLID);

                        // Convert.ToInt32 rounds to the nearest whole number, with halves going to
                        // the even neighbour, for example 42.5 becomes 42.
                        int speed = Convert.ToInt32(MathHelper.SpeedToKph(car.Speed));
                        // Compares the car's direction of travel with the way it points, so a car
                        // driving straight gives 0.
                        int angle = AbsoluteAngleDifference(car.Direction, car.Heading);

                        // The pending flag and UCID are cleared after a matching car is found
                        // (the flag also when the asker leaves), so the request survives MCI
                        // packets that do not include the requester.
                        if (AskedPosition)
                        {
                            if (AskedPosUCID == _connection.UCID)
                            {
                                // Coordinates are divided with integer division, which truncates
                                // toward zero. The same truncated values are shown on screen for
                                // 5000 ms and sent as chat.
                                SendRCMToUsername(_connection.UName, "Your Position is: "+car.X/65535+", "+car.Y/65535, 5000);
                                MessageToUCID(AskedPosUCID, "^3X ^1" + car.X / 65535 + " ^3Y ^1" + car.Y / 65535);
                                MessageToUCID(AskedPosUCID, "^3Speed ^1" + speed + " ^3Angle ^1" + angle);
                                AskedPosition = false;
                                AskedPosUCID = 255;
                            }
                        }

                    }
                }
            }
            catch (System.Exception e)
            {
                LogTextToFile("packetError", "MCI - " + e.Message);
            }
        }

        /// <summary>
        /// Convert.ToString on the exception logs its full text, including the stack trace, not
        /// just the message.
        /// </summary>
        void onInSimError(object sender, InSimErrorEventArgs e)
        {
            LogTextToFile("insimError", Convert.ToString(e.Exception));
        }
    }
}
