using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    // Agent FTP gateway. GalsaTra hosts a per-project loopback FTP endpoint that the client mounts
    // as a read-only network drive. Every name is passed through in its original case; nothing is
    // sanitised.
    //
    // READ-ONLY (LIST/RETR) by deliberate product decision. Per-file FTP writes trip the host's
    // connection governor, which bans the shared FTP account for everyone. Writes go through the
    // batch tools instead (write_files/write_batch, edit_file/patch, delete_path,
    // move_files/move_batch): N files in ONE login. STOR/STOU/APPE/DELE/RNFR/RNTO/MKD/RMD are
    // answered with an explicit teaching rejection, never an ambiguous 502, so the agent that hits
    // one is corrected on the spot instead of retrying the same failure.
    //
    // Grant-gated (action+path), audited, loopback-only.
    internal sealed class AgentFtpProxy
    {
        private readonly int _port;
        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;

        internal AgentFtpProxy(int port) { _port = port; }
        internal int Port { get { return _port; } }
        internal bool Running { get { return _running; } }
        // The control-socket accept loop, so callers can join on it after Stop().
        internal Thread AcceptThread { get { return _thread; } }

        // Idle bound on the control channel: 5 minutes.
        internal const int ControlIdleTimeoutMs = 300000;

        // How long LIST/RETR wait for this session's data connection after the 150 reply: 30 seconds.
        internal const int DataAcceptTimeoutMs = 30000;

        // Single text so no reply can drift from the others.
        private const string ReadOnlyMsg =
            "550 This GalsaTra FTP endpoint is READ-ONLY (LIST/RETR only). Per-file FTP writes are DISABLED on purpose: a per-file-login burst trips the host connection-governor and IP-bans the shared account for everyone. Write through the GalsaTra tools instead - they do N files in ONE login: write_files/write_batch (create/overwrite), edit_file/patch (surgical edit), delete_path (delete a file or tree), move_files/move_batch (rename/move). See CLAUDE.md.";

        // Bound on the wake connection in Stop() and on the join of the accept loop that follows it.
        internal const int WakeMs = 1000;

        // The listener instance the accept loop serves. The loop closes this instance, never
        // whatever _listener holds by then, so a stale loop cannot close a successor's listener.
        private TcpListener _loopListener;

        // Test seam: when set, it replaces the accept loop's close of its own listener.
        // Null by default.
        internal Action<TcpListener> CloseListenerHook = null;

        // Every accepted control client, so Stop() can close them instead of leaving them
        // blocked on ReadLine until their idle timeout.
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        internal bool Start()
        {
            if (_running) return true;
            try
            {
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.Start();
                // Publish this instance for the accept loop before the loop starts.
                _loopListener = _listener;
                _running = true;
                _thread = new Thread(() => AcceptLoop()) { IsBackground = true, Name = "AgentFtpProxy:" + _port };
                _thread.Start();
                FO.Log("AGENTFTP START 127.0.0.1:" + _port);
                return true;
            }
            catch (Exception ex) { try { FO.Log("AGENTFTP START FAIL " + _port + ": " + ex.Message); } catch { } _running = false; return false; }
        }

        internal void Stop()
        {
            _running = false;
            // Capture and claim the instance this Stop() owns.
            TcpListener l = _listener;
            _listener = null;
            // The wake connection unblocks the pending accept; the loop then closes its own listener.
            if (l != null && WakeAccept())
            {
                // Join the accept loop only when the wake connected. An unconfirmed wake leaves
                // the loop blocked, so joining would only park Stop for the whole bound.
                Thread th = _thread;
                if (th != null && th != Thread.CurrentThread) { try { th.Join(WakeMs); } catch { } }
            }
            // Close the accepted control clients so no in-flight ReadLine waits out its idle timeout.
            TcpClient[] toClose;
            lock (_clients)
            {
                toClose = _clients.ToArray();
                _clients.Clear();
            }
            foreach (TcpClient c in toClose) { try { c.Close(); } catch { } }
        }

        // 127.0.0.1 is the only address that reaches this proxy because it binds the loopback family.
        private bool WakeAccept()
        {
            // Bounded: a non-blocking BeginConnect waits at most WakeMs, and the client is always
            // disposed, so Stop() cannot hang on an OS connect timeout.
            bool connected = false;
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(IPAddress.Loopback, _port, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(WakeMs))
                    {
                        try { c.EndConnect(ar); connected = true; }
                        catch { /* not accepted: reported below */ }
                    }
                }
            }
            catch { /* could not create the client: connected stays false */ }
            if (!connected)
            {
                try { FO.Log("AGENTFTP STOP the wake connection to 127.0.0.1:" + _port + " did not connect within " + WakeMs + " ms: the listener stays open until the process exits"); } catch { }
            }
            return connected;
        }

        // Close ONLY the listener instance this loop owns, through the test seam when it is set.
        private void CloseOwnListener(TcpListener l)
        {
            if (l == null) return;
            Action<TcpListener> hook = CloseListenerHook;
            try
            {
                if (hook != null) hook(l);
                else l.Stop();
            }
            catch { }
        }

        private void AcceptLoop()
        {
            // The instance this loop serves; the finally closes only this one, so a stale Stop
            // arriving after a successor Start can never stop that successor's listener.
            TcpListener ownListener = _loopListener;
            try
            {
                while (_running && ownListener != null)
                {
                    TcpClient client = null;
                    try { client = ownListener.AcceptTcpClient(); }
                    catch { if (!_running) return; Thread.Sleep(50); continue; }   // proxy stopped -> clean return; else a transient accept error: keep the endpoint up
                    // Re-check after the accept returns: the wake connection, or a real client
                    // racing shutdown, lands here once Stop() has cleared _running. Close it
                    // instead of greeting it and wedging a worker on a ReadLine.
                    if (!_running) { try { client.Close(); } catch { } return; }
                    // Loopback peers only.
                    try
                    {
                        IPEndPoint rep = client.Client.RemoteEndPoint as IPEndPoint;
                        if (rep == null || !IPAddress.IsLoopback(rep.Address)) { client.Close(); continue; }
                    }
                    catch { try { client.Close(); } catch { } continue; }
                    // Control-socket idle bound.
                    try { client.ReceiveTimeout = AgentFtpProxy.ControlIdleTimeoutMs; client.SendTimeout = AgentFtpProxy.ControlIdleTimeoutMs; } catch { }
                    // Track the accepted peer so Stop() can close it.
                    lock (_clients)
                    {
                        if (!_running) { try { client.Close(); } catch { } return; }
                        _clients.Add(client);
                    }
                    new Thread(() => HandleControl(client)) { IsBackground = true }.Start();
                }
            }
            finally
            {
                CloseOwnListener(ownListener);
            }
        }

        private void HandleControl(TcpClient client)
        {
            AgentGrant grant = null;
            string user = null;
            TcpListener data = null;
            string cwd = "/";
            // Mark this control thread as the agent via the thread-local origin flag: the proxy
            // serves only loopback peers and every data path is grant-gated, so anything that runs
            // on this thread carries the agent origin. Thread-static, so concurrent sessions on
            // their own threads never bleed into each other.
            try { AgentCapability.AmbientAgentOrigin = true; } catch { }
            try
            {
                using (NetworkStream ns = client.GetStream())
                using (var writer = new StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" })
                using (var reader = new StreamReader(ns, Encoding.UTF8))
                {
                    writer.WriteLine("220 GalsaTra FTP gateway");
                    string line;
                    while (_running && (line = reader.ReadLine()) != null)
                    {
                        string cmd, arg;
                        int sp = line.IndexOf(' ');
                        if (sp < 0) { cmd = line.Trim().ToUpperInvariant(); arg = ""; }
                        else { cmd = line.Substring(0, sp).Trim().ToUpperInvariant(); arg = line.Substring(sp + 1).Trim(); }

                        switch (cmd)
                        {
                            case "USER":
                                user = arg;
                                if (arg != "agent") { writer.WriteLine("530 Only user 'agent' is accepted"); Audit("AGENT_FTP_LOGIN_DENIED", null, "bad_user"); }
                                else writer.WriteLine("331 Password required");
                                break;
                            case "PASS":
                                if (user != "agent") { writer.WriteLine("503 Login with USER first"); break; }
                                grant = AgentGrantStore.ValidatePassword(arg);
                                if (grant != null) { writer.WriteLine("230 Logged in"); Audit("AGENT_FTP_LOGIN_GRANTED", grant, ""); }
                                else { writer.WriteLine("530 Invalid or expired lease"); Audit("AGENT_FTP_LOGIN_DENIED", null, "bad_lease"); }
                                break;
                            case "SYST": writer.WriteLine("215 UNIX Type: L8"); break;
                            case "FEAT": writer.WriteLine("211-Features:"); writer.WriteLine(" PASV"); writer.WriteLine(" SIZE"); writer.WriteLine(" MDTM"); writer.WriteLine("211 End"); break;
                            case "TYPE": writer.WriteLine("200 Type set"); break;
                            case "NOOP": writer.WriteLine("200 OK"); break;
                            case "OPTS": writer.WriteLine("200 OK"); break;
                            case "QUIT":
                                writer.WriteLine("221 Bye");
                                try { client.Close(); } catch { }
                                return;
                            case "PWD": writer.WriteLine("257 \"" + cwd + "\" is current directory"); break;
                            case "CWD":
                                if (grant == null) { writer.WriteLine("530 Not logged in"); break; }
                                cwd = ResolvePath(cwd, arg);
                                writer.WriteLine("250 \"" + cwd + "\" is current directory");
                                break;
                            case "CDUP":
                                if (grant == null) { writer.WriteLine("530 Not logged in"); break; }
                                cwd = ParentPath(cwd);
                                writer.WriteLine("250 \"" + cwd + "\" is current directory");
                                break;
                            case "PORT": case "EPRT":
                                writer.WriteLine("500 Active mode not allowed (PASV only)");
                                break;
                            case "PASV":
                                if (grant == null) { writer.WriteLine("530 Not logged in"); break; }
                                CloseData(ref data);
                                data = new TcpListener(IPAddress.Loopback, 0);
                                data.Start();
                                int p = ((IPEndPoint)data.LocalEndpoint).Port;
                                writer.WriteLine("227 Entering Passive Mode (127,0,0,1," + (p / 256) + "," + (p % 256) + ")");
                                break;
                            case "EPSV":
                                if (grant == null) { writer.WriteLine("530 Not logged in"); break; }
                                CloseData(ref data);
                                data = new TcpListener(IPAddress.Loopback, 0);
                                data.Start();
                                int ep = ((IPEndPoint)data.LocalEndpoint).Port;
                                // EPSV advertises the bare port, loopback-only; no address field.
                                writer.WriteLine("229 Entering Extended Passive Mode (|||" + ep + "|)");
                                break;
                            case "LIST": case "NLST":
                                if (grant == null) { writer.WriteLine("530 Not logged in"); break; }
                                string absPath = string.IsNullOrEmpty(arg) || arg.StartsWith("-") ? cwd : ResolvePath(cwd, arg);
                                if (!Permits(grant, "LIST", absPath)) { writer.WriteLine("550 Not permitted by grant"); Audit("AGENT_FTP_DENY", grant, "LIST " + absPath); break; }
                                if (data == null) { writer.WriteLine("425 Use PASV first"); break; }
                                // Resolve the agent's OWN capability; never fall back to the
                                // account session, which was never this agent's token.
                                string bearer = AgentControlBridge.AgentTokenFor(grant, grant.ProjectId);
                                if (bearer == null) { writer.WriteLine("550 LIST refused: GalsaTra could not obtain this agent's capability (never falls back to the account session)"); CloseData(ref data); Audit("AGENT_FTP_LIST_FAIL", grant, absPath + " capability_unavailable"); break; }
                                AgentExecutorClient.ListResult lres = AgentExecutorClient.List(bearer, grant.ProjectId, absPath);
                                if (!lres.Ok) { writer.WriteLine("550 LIST failed (" + lres.Error + ")"); CloseData(ref data); Audit("AGENT_FTP_LIST_FAIL", grant, absPath + " " + lres.Error); break; }
                                writer.WriteLine("150 Opening data connection");
                                try
                                {
                                    TcpClient dc = AgentFtpProxy.AcceptDataFor(data, client, DataAcceptTimeoutMs);
                                    if (dc == null) { writer.WriteLine("425 No data connection from this session within " + (DataAcceptTimeoutMs / 1000) + " s"); Audit("AGENT_FTP_LIST_NODATA", grant, absPath); break; }
                                    using (dc)
                                    using (var ds = new StreamWriter(dc.GetStream(), new UTF8Encoding(false)))
                                    {
                                        ds.NewLine = "\r\n";
                                        foreach (string rl in lres.Entries) ds.WriteLine(cmd == "NLST" ? NameOnly(rl) : rl);
                                        ds.Flush();
                                    }
                                    writer.WriteLine("226 Transfer complete");
                                    Audit("AGENT_FTP_LIST_OK", grant, absPath + " entries=" + lres.Entries.Count);
                                }
                                catch (Exception ex) { writer.WriteLine("426 Data connection error"); Audit("AGENT_FTP_LIST_DATAERR", grant, ex.Message); }
                                finally { CloseData(ref data); }
                                break;
                            case "RETR":
                                if (grant == null) { writer.WriteLine("530 Not logged in"); break; }
                                string rp = ResolvePath(cwd, arg);
                                if (!Permits(grant, "RETR", rp)) { writer.WriteLine("550 Not permitted by grant"); Audit("AGENT_FTP_DENY", grant, "RETR " + rp); break; }
                                if (data == null) { writer.WriteLine("425 Use PASV first"); break; }
                                // The agent's OWN capability only, never the account-session
                                // fallback. See the LIST path above.
                                string rbearer = AgentControlBridge.AgentTokenFor(grant, grant.ProjectId);
                                if (rbearer == null) { writer.WriteLine("550 RETR refused: GalsaTra could not obtain this agent's capability (never falls back to the account session)"); CloseData(ref data); Audit("AGENT_FTP_RETR_FAIL", grant, rp + " capability_unavailable"); break; }
                                AgentExecutorClient.RetrResult rres = AgentExecutorClient.Retr(rbearer, grant.ProjectId, rp);
                                if (!rres.Ok) { writer.WriteLine("550 RETR failed (" + rres.Error + ")"); CloseData(ref data); Audit("AGENT_FTP_RETR_FAIL", grant, rp + " " + rres.Error); break; }
                                writer.WriteLine("150 Opening data connection (" + rres.Size + " bytes)");
                                try
                                {
                                    TcpClient rdc = AgentFtpProxy.AcceptDataFor(data, client, DataAcceptTimeoutMs);
                                    if (rdc == null) { writer.WriteLine("425 No data connection from this session within " + (DataAcceptTimeoutMs / 1000) + " s"); Audit("AGENT_FTP_RETR_NODATA", grant, rp); break; }
                                    using (rdc)
                                    {
                                        NetworkStream dns = rdc.GetStream();
                                        dns.Write(rres.Content, 0, rres.Content.Length);
                                        dns.Flush();
                                    }
                                    writer.WriteLine("226 Transfer complete");
                                    Audit("AGENT_FTP_RETR_OK", grant, rp + " bytes=" + rres.Size);
                                }
                                catch (Exception ex) { writer.WriteLine("426 Data connection error"); Audit("AGENT_FTP_RETR_DATAERR", grant, ex.Message); }
                                finally { CloseData(ref data); }
                                break;

                            // ---- writes: DISABLED, explicit teaching rejection ----
                            // The 550 names the batch tools so the agent that hits one is
                            // corrected in the same reply instead of retrying.
                            case "STOR":
                            case "STOU":
                            case "APPE":
                            case "DELE":
                            case "RNFR":
                            case "RNTO":
                            case "MKD":
                            case "RMD":
                                if (grant == null) { writer.WriteLine("530 Not logged in"); break; }
                                // Per-file FTP writes are DISABLED: a per-file-login burst trips the
                                // host connection governor, which bans the SHARED FTP account for
                                // everyone. The reply is an explicit rejection, not a 502 that looks
                                // like the endpoint is down.
                                CloseData(ref data);   // a data listener must not outlive the refused command
                                writer.WriteLine(ReadOnlyMsg);
                                Audit("AGENT_FTP_WRITE_REFUSED_READONLY", grant, cmd + " " + arg);
                                break;
                            case "SIZE":
                            case "MDTM":
                                if (grant == null) { writer.WriteLine("530 Not logged in"); break; }
                                writer.WriteLine("502 Not implemented (Phase-1)");
                                break;
                            default:
                                writer.WriteLine("502 Command not implemented");
                                break;
                        }
                    }
                }
            }
            catch (Exception ex) { try { FO.Log("AGENTFTP control err: " + ex.Message); } catch { } }
            finally { try { client.Close(); } catch { } CloseData(ref data); lock (_clients) { _clients.Remove(client); } }
        }

        // Accept the data connection ONLY from this session's peer. Connections whose owning
        // process differs from the control connection's are audited, closed and discarded, and
        // the wait continues until this session's own connection arrives or the deadline passes.
        // An owner that cannot be resolved is not treated as foreign.
        internal static TcpClient AcceptDataFor(TcpListener l, TcpClient control, int timeoutMs)
        {
            if (l == null) return null;
            int ownControl = -1;
            try { if (control != null) ownControl = OwnerPidOfPeer(control.Client.RemoteEndPoint as IPEndPoint); }
            catch { ownControl = -1; }
            DateTime d = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < d)
            {
                bool pending = false;
                try { pending = l.Pending(); }     // a poll, not a block
                catch { return null; }
                if (!pending) { Thread.Sleep(20); continue; }
                TcpClient c = null;
                try { c = l.AcceptTcpClient(); }
                catch { return null; }
                int ownData = -1;
                try { ownData = OwnerPidOfPeer(c.Client.RemoteEndPoint as IPEndPoint); }
                catch { ownData = -1; }
                if (ownControl > 0 && ownData > 0 && ownControl != ownData)
                {
                    Audit("AGENT_FTP_DATA_FOREIGN_PEER_REFUSED", null, "control_pid=" + ownControl + " data_pid=" + ownData);
                    try { c.Close(); } catch { }
                    continue;   // discard, keep waiting for this session's own
                }
                try { c.ReceiveTimeout = AgentFtpProxy.ControlIdleTimeoutMs; c.SendTimeout = AgentFtpProxy.ControlIdleTimeoutMs; } catch { }
                return c;
            }
            return null;
        }

        // PID of the process that owns a loopback peer's TCP endpoint, or -1 when it cannot be
        // resolved.
        internal static int OwnerPidOfPeer(IPEndPoint peer)
        {
            return CoreMcpPlatform.OwnerPidOfPeer(peer);
        }

        private static void Audit(string code, AgentGrant g, string detail)
        {
            try { FO.Log("AGENTFTP " + code + (g != null ? " grant=" + g.GrantId + " project=" + g.ProjectId : "") + (string.IsNullOrEmpty(detail) ? "" : " detail=" + detail)); } catch { }
        }

        private static bool Permits(AgentGrant g, string action, string absPath)
        {
            if (g == null) return false;
            string rel = (absPath ?? "/").Replace('\\', '/').TrimStart('/');
            // The project state feeds the authorization core, so access to a removed or unmanaged
            // folder is refused here even for a full session.
            AgentProjectState prj = null;
            try { prj = AgentProjectState.Build(g.ProjectId, AgentControlBridge.LocalFolderForSite(g.ProjectId), true, null); } catch { }
            AgentDecision dec = AgentAuthorizationCore.Authorize(action, rel, g, prj);
            if (!dec.Proceed)
            {
                // A denied FTP read is reported as a violation, like any other denied action.
                try { AgentControlBridge.HandleAgentViolation(g, action, rel, dec); } catch { }
                Audit("AGENT_FTP_GUARD_DENY", g, action + " " + absPath + " " + dec.Code + (string.IsNullOrEmpty(dec.Reason) ? "" : " (" + dec.Reason + ")"));
                return false;
            }
            if (g.FullSession) return true;
            // For LIST/RETR an unscoped (empty) path list means the whole granted site, not zero
            // access.
            if ((action == "LIST" || action == "RETR")
                && (g.AllowedPaths == null || g.AllowedPaths.Count == 0))
            {
                return g.AllowedActions == null || g.AllowedActions.Count == 0 || g.AllowedActions.Contains(action);
            }
            return g.Permits(action, rel);
        }

        private static string ResolvePath(string cwd, string arg)
        {
            string a = string.IsNullOrEmpty(arg) ? "" : arg.Replace('\\', '/');
            string combined = a.StartsWith("/") ? a : ((cwd ?? "/").TrimEnd('/') + "/" + a);
            // normalise . / .. and collapse seps
            var parts = new List<string>();
            foreach (string part in combined.Split('/'))
            {
                if (part == "" || part == ".") continue;
                if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else parts.Add(part);
            }
            return "/" + string.Join("/", parts.ToArray());
        }
        private static string ParentPath(string cwd) { return ResolvePath(cwd, ".."); }

        // NLST returns bare names; LIST returns the raw line. The executor returns full `ls -la`
        // lines; the NLST reply is the name field (everything after the eighth field).
        private static string NameOnly(string rawListLine)
        {
            if (string.IsNullOrEmpty(rawListLine)) return rawListLine;
            int i = 0, n = rawListLine.Length;
            for (int f = 0; f < 8; f++)
            {
                while (i < n && rawListLine[i] == ' ') i++;
                while (i < n && rawListLine[i] != ' ') i++;
            }
            while (i < n && rawListLine[i] == ' ') i++;
            if (i < n) return rawListLine.Substring(i);
            int sp = rawListLine.LastIndexOf(' ');
            if (sp < 0 || sp >= rawListLine.Length - 1) return rawListLine;
            return rawListLine.Substring(sp + 1);
        }

        private static void CloseData(ref TcpListener l)
        {
            try { if (l != null) l.Stop(); } catch { }
            l = null;
        }
    }
}
