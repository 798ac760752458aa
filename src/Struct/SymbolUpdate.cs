/*
 * Data holder for one change to a symbol, pairing its name, group and sessions with an
 * UpdateAction of add, update or delete.
 */
using System;
using norvitia.mt5.Struct;

namespace norvitia.mt5.Struct
{
    public class SymbolUpdate
    {
        private string _symbol;
        private SymGroup _group;
        private SymbolSessions _sessions;
        private AdviseTime _time;
        private UpdateAction _action;

        public string Symbol
        {
            get { return _symbol; }
            set { _symbol = value; }
        }

        public SymGroup Group
        {
            get { return _group; }
            set { _group = value; }
        }

        public SymbolSessions Sessions
        {
            get { return _sessions; }
            set { _sessions = value; }
        }

        /// <summary>
        /// Internal and not set by the constructor, so it keeps its default until library code
        /// assigns it.
        /// </summary>
        internal AdviseTime AdviseTime
        {
            get { return _time; }
            set { _time = value; }
        }

        public UpdateAction Action
        {
            get { return _action; }
            set { _action = value; }
        }

        /// <summary>
        /// Arguments are stored as given, with no null checks.
        /// </summary>
        public SymbolUpdate(string symbol, SymGroup group, SymbolSessions sessions, UpdateAction action)
        {
            Symbol = symbol;
            Group = group;
            Sessions = sessions;
            Action = action;
        }
    }
}
