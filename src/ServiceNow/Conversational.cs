/*
 * Runs a conversational virtual agent that shows a seeker knowledge base articles and asks whether
 * to continue to a live agent. Load connects the ServiceNow_API and checks the host build.
 * SetPluginManager must run before seeker sessions arrive, since the session handlers call the
 * plugin manager. SeekerConnected searches by the seeker's first skill tag and, when articles come
 * back, records the session and sends them with a y/n prompt. ReceiveMessage acts only on recorded
 * sessions, and an answer or a disconnect removes the entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ExtensionLibrary;

namespace ServiceNow
{
    public class Conversational : IVirtualAgent
    {
        private readonly VirtualAgentProps _vaData = new VirtualAgentProps(
            "ServiceNow Conversational Virtual Agent",
            "1",
            VirtualAgentType.CONVERSATIONAL,
            "Queries Knowlesge Base for articles that match the guest's question",
            "Example Vendor");
        /// <summary>
        /// Used as a set of sessions waiting for a y/n reply; only the keys are read, and the
        /// values are never used.
        /// </summary>
        private readonly ConcurrentDictionary<int, object> _openSessions = new ConcurrentDictionary<int, object>();
        private IPluginManager _pluginManager;
        private readonly ServiceNow_API _api = new ServiceNow_API();
        private readonly VirtualAgentState _vaState;

        public Tuple<bool, VirtualAgentProps> Load()
        {
            this._api.ConnectToServiceNow();
            // The build check runs and logs whether or not ConnectToServiceNow succeeded, because
            // its result is taken before the && below.
            bool prelaunchResult = this.QueryChimeBuild("PreLoadedLog_ServiceNow.txt");
            return new Tuple<bool, VirtualAgentProps>(this._api.IsConnectedToServiceNow && prelaunchResult, this._vaData);
        }

        public bool QueryChimeBuild(string preLoadedLoggingFile)
        {
            Version assemblyVersion = Assembly.GetEntryAssembly().GetName().Version;
            AssemblyName assembly = Assembly.GetEntryAssembly().GetName();
            Version neededVersion = new Version(2, 5, 6330);
            LogMessage(preLoadedLoggingFile, "Need version " + neededVersion + " to run. Assembly " + assembly + " on version: " + assemblyVersion);
            // Strictly greater, yet a host on 2.5.6330 passes: its version reads 2.5.6330.0, above
            // the needed version, which has no revision part.
            return assemblyVersion > neededVersion;
        }

        /// <summary>
        /// Appends one line stamped with the local time, and the extra Environment.NewLine leaves a
        /// blank line after each entry. A relative path resolves against the process's current
        /// directory.
        /// </summary>
        private static void LogMessage(string preLoadedLoggingFile, string message)
        {
            if (!File.Exists(preLoadedLoggingFile))
            {
                File.Create(preLoadedLoggingFile).Dispose();
            }
            using (StreamWriter w = File.AppendText(preLoadedLoggingFile))
            {
                w.WriteLine(DateTime.Now + " - " + message + Environment.NewLine);
                w.Close();
            }
        }

        public void SetPluginManager(IPluginManager pm)
        {
            this._pluginManager = pm;
            ServiceNow_API.SetPluginManager(pm);
        }

        public bool UnLoad()
        {
            this._openSessions.Clear();
            return true;
        }

        public VirtualAgentState GetState()
        {
            return this._vaState;
        }

        public bool IncomingSeekerOffer(int sessionId, string queueName, int queueID, string email, string question, PreviousSessionState? prevState)
        {
            return true;
        }

        public bool SeekerConnected(int sessionId)
        {
            List<string> skillTags = this._pluginManager.GetSeekerSkillTags(sessionId);
            // Only the first skill tag is searched. With no tags or no articles the agent
            // disconnects at once with true, the same flag as a 'y' reply, and records no session,
            // so later messages are ignored.
            if (skillTags.Any())
            {
                List<string> knowledgeBaseArticles = this._api.QueryKnowledgeBase(skillTags.FirstOrDefault());
                if (knowledgeBaseArticles.Any())
                {
                    this._openSessions[sessionId] = new object();
                    // Aggregate without a seed is safe here because Any() held. For articles A and
                    // B it gives A + "</br></br>" + two newlines + B, with no separator before A
                    // or after B.
                    string aggregatedArticles = knowledgeBaseArticles.Aggregate((joinedArticles, article) => joinedArticles + "</br></br>" + Environment.NewLine + Environment.NewLine + article);
                    string seekerIM = "Relevent knowledge base articles:</br></br>" + 
                                      Environment.NewLine + 
                                      Environment.NewLine + 
                                      aggregatedArticles +
                                      "</br></br>" +
                                      Environment.NewLine +
                                      Environment.NewLine + 
                                      "Do you want to continue to an agent? Press 'y' for yes, or 'n' for no.";
                    this._pluginManager.SendIMToSeeker(sessionId, seekerIM);
                }
                else
                {
                    this._pluginManager.DisconnectVirtualAgent(sessionId, true);
                }
            }
            else
            {
                this._pluginManager.DisconnectVirtualAgent(sessionId, true);
            }
            return true;
        }

        public void SeekerDisconnected(int sessionId)
        {
            // Releases with false and drops any pending entry; TryRemove on a session that was
            // never recorded just returns false.
            this._pluginManager.DisconnectVirtualAgent(sessionId, false);
            this._openSessions.TryRemove(sessionId, out _);
        }

        public bool ReceiveMessage(int sessionId, string email, string msg)
        {
            var sessionFound = this._openSessions.TryGetValue(sessionId, out var ignore);
            if (sessionFound)
            {
                // Matching is exact after trimming, so " y " counts but "Y" or "yes" gets the
                // retry prompt and the entry stays; true is returned in every case.
                if (msg.Trim().Equals("y"))
                {
                    // The entry is removed before disconnecting, so any later message for this
                    // session is ignored.
                    this._openSessions.TryRemove(sessionId, out ignore);
                    this._pluginManager.DisconnectVirtualAgent(sessionId, true);
                }
                else if (msg.Trim().Equals("n"))
                {
                    this._openSessions.TryRemove(sessionId, out ignore);
                    this._pluginManager.DisconnectVirtualAgent(sessionId, false);
                }
                else
                {
                    this._pluginManager.SendIMToSeeker(sessionId, "Unrecognized response. Press 'y' for yes, or 'n' for no.");
                }
            }
            return true;
        }
    }
}
