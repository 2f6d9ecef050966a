// Stand-in for the host program's plug-in framework (namespace Providers): the host's background
// search. It runs a provider's search on a BackgroundWorker, reads the keywords the way the host's
// search box gives them, and holds the two extension lists that the host's file-type filter sets.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;

namespace Providers
{
    public abstract class ThreadedSearch : ISearch
    {
        private readonly object m_Lock = new object();
        private BackgroundWorker m_Worker = null;
        private ManualResetEventSlim m_Idle = new ManualResetEventSlim(true);
        private string m_Keywords = null;

        public ThreadedSearch()
        {
            Results = new SearchList<ISearchResultViewModel>();
            FileTypeFilter = new List<string>();
            FileTypeFilterIfNotThese = new List<string>();
        }

        #region keywords and filters

        /// <summary>
        /// Tokens are the keywords' words, null with no keywords. RegularExp matches a name that
        /// any token matches, ignoring case: "*.*" every name, a token with "*" or "?" wildcards
        /// the whole name, a plain word any part of it.
        /// </summary>
        public string Keywords
        {
            get { return m_Keywords; }
            set
            {
                m_Keywords = value;
                Tokens = null;
                RegularExp = null;
                string[] tokens = (value ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 0)
                {
                    List<string> patterns = new List<string>();
                    foreach (string token in tokens)
                    {
                        string pattern = Regex.Escape(token).Replace(@"\*", ".*").Replace(@"\?", ".");
                        if (token == "*.*")
                            pattern = ".*";
                        else if (token.IndexOfAny(new char[] { '*', '?' }) >= 0)
                            pattern = "^(?:" + pattern + ")$";
                        patterns.Add(pattern);
                    }
                    Tokens = tokens;
                    RegularExp = new Regex(String.Join("|", patterns), RegexOptions.IgnoreCase);
                }
            }
        }

        public string[] Tokens { get; private set; }
        public Regex RegularExp { get; private set; }
        public bool Recursive { get; set; }
        public bool IncludeFolders { get; set; }
        public bool IncludeNonBrowsable { get; set; }
        public bool SupportsPaging { get; set; }

        /// <summary>
        /// The file-type filter's extensions (".png") of the types to include, and those whose
        /// absence includes a file.
        /// </summary>
        public List<string> FileTypeFilter { get; set; }
        public List<string> FileTypeFilterIfNotThese { get; set; }

        public List<string> GetFilterListByFileExtensions()
        {
            return FileTypeFilter;
        }

        public List<string> GetFilterIfNotTheseListByFileExtensions()
        {
            return FileTypeFilterIfNotThese;
        }

        #endregion

        #region progress and results

        public int Progress { get; set; }
        public int TotalNumberResultsAvail { get; set; }
        public SearchList<ISearchResultViewModel> Results { get; private set; }

        public bool CancellationPending
        {
            get
            {
                BackgroundWorker worker = m_Worker;
                return worker != null && worker.CancellationPending;
            }
        }

        #endregion

        #region running

        /// <summary>
        /// A search still running is cancelled and waited for before the new one starts.
        /// </summary>
        public void StartSearch(bool bRefresh)
        {
            lock (m_Lock)
            {
                if (m_Worker != null)
                    m_Worker.CancelAsync();
                m_Idle.Wait();

                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += (sender, e) =>
                {
                    try
                    {
                        if (bRefresh)
                            OnRefresh(sender, e);
                        else
                            OnSearch(sender, e);
                    }
                    finally
                    {
                        m_Idle.Set();
                    }
                };
                m_Idle.Reset();
                m_Worker = worker;
                worker.RunWorkerAsync();
            }
        }

        public void WaitForCompletion()
        {
            m_Idle.Wait();
        }

        #endregion

        #region overridable

        public abstract void OnSearch(object sender, DoWorkEventArgs e);
        public abstract void OnRefresh(object sender, DoWorkEventArgs e);
        public abstract ISearchFolder Scope { get; }

        public virtual void ListenForChanges(bool bListen)
        {
        }

        public virtual bool CanAcceptFileDrops
        {
            get { return false; }
        }

        public virtual bool CanAcceptFolderDrops
        {
            get { return false; }
        }

        #endregion
    }
}
