/*
 * Reads the local Application event log for entries with the termination id generated strictly
 * between FromTime and ToTime, and reports the distinct three-digit codes found in their
 * replacement strings. TerminationEntries queries the log once and caches the result, and
 * CodesEntries filters that cache. TerminationCodes projects from it on every read. Setting either
 * bound clears both caches, so the next read queries the log again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace CybeDex.Classes.RAS {
    public class RasEventLogReader : IRasEventLogReader {
        private const int rasConnectionTerminationEventId = 20226;
        /// <summary>
        /// The pattern is unanchored, so any string containing three consecutive digits matches,
        /// e.g. "628" or "Code 6280".
        /// </summary>
        private const String rasReplacementStringsErrorCodepattern = @"[0-9]{3}";
        private bool matchesErrorCodePattern( string str ) {
            return Regex.IsMatch( str, rasReplacementStringsErrorCodepattern );
        }

        private DateTime _FromTime = DateTime.MinValue;
        /// <summary>
        /// DateTime.Now is read when the instance is created, so entries logged later are excluded
        /// until ToTime is set.
        /// </summary>
        private DateTime _ToTime = DateTime.Now;
        private IEnumerable<EventLogEntry> _TerminationEntries;
        private IEnumerable<EventLogEntry> _CodesEntries;

        private IEnumerable<EventLogEntry> TerminationEntries {
            get {
                if ( _TerminationEntries == null ) {
                    // Entries covers the whole local (".") Application log, so only the filters
                    // below narrow it. ToList runs inside the using so that the entries are read
                    // before the EventLog is disposed.
                    using ( EventLog eventLogRAS = new EventLog( "Application", ".", "RasClient" ) ) {
                        _TerminationEntries = eventLogRAS
                            .Entries
                            .Cast<EventLogEntry>()
                            .OrderByDescending( entry => entry.TimeGenerated )
                            .Where( entry =>
                                entry.TimeGenerated > FromTime &&
                                entry.TimeGenerated < ToTime &&
                                entry.InstanceId == rasConnectionTerminationEventId )
                            .ToList();;
                    }
                }
                return _TerminationEntries;
            }
        }
        private IEnumerable<EventLogEntry> CodesEntries {
            get {
                if ( _CodesEntries == null ) {
                    _CodesEntries = TerminationEntries
                        .Where( entry => 
                            entry.ReplacementStrings.Any( str => matchesErrorCodePattern( str ) )
                        )
                        .ToList();;
                }
                return _CodesEntries;
            }
        }

        // Reads from event log starting from FromTime to the latest termination event, return Last match from each replacement strings.
        public IEnumerable<String> TerminationCodes {
            // Takes the last matching string of each entry; Distinct keeps first occurrences of
            // the newest-first list. For example, entries carrying 691, 628, 691 from newest to
            // oldest give 691, 628.
            get {
                return CodesEntries.Select(
                    e => e.ReplacementStrings
                        .LastOrDefault( str => matchesErrorCodePattern( str ) )
                    )
                    .Distinct().ToList();;
            }
        }

        public DateTime FromTime {
            get => _FromTime;
            set {
                this._FromTime = value;
                // Both caches are cleared because CodesEntries is built from TerminationEntries
                // and would otherwise keep the old range.
                this._CodesEntries = null;
                this._TerminationEntries = null;
            }
        }

        public DateTime ToTime {
            get => _ToTime;
            set {
                this._ToTime = value;
                this._CodesEntries = null;
                this._TerminationEntries = null;
            }
        }
    }
}
