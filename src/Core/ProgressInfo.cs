/*
 * Holds one UI progress update: an optional percent value, a status string such as a percentage or
 * Done, and a step label.
 */
using System;

namespace RecoverySD.Core
{
    public class ProgressInfo
    {
        /// <summary>
        /// In percent
        /// </summary>
        /// <value>The progress.</value>
        public Nullable<double> Progress
        {
            get;
            set;
        }

        public string ProgressText
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

    }
}
