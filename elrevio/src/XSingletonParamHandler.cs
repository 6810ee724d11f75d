using System;
using System.Collections.Generic;
using System.Collections;

namespace elrevio
{
    public delegate void OnParamAddedDel(object sender, string ParamName, object Value);
    public delegate void OnParamDeletedDel(object sender, string ParamName);
    public delegate void OnParamChangedDel(object sender, string ParamName, object Value);

    /// <summary>
    /// One process-wide store of named values. Names are upper-cased on every access, so "abc" and
    /// "ABC" are the same parameter. Every member locks on this instance.
    /// </summary>
    public class XSingletonParamHandler
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static volatile XSingletonParamHandler fInstance = null;

        /// <summary>
        /// Lock, to synchronize access.
        /// </summary>
        private static object fLock = new Object();

        /// <summary>
        /// Method to OnParamAdded Event. Calls the subscriber to OnParamAdded.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="ParamName">Paramname in UpperCase.</param>
        /// <param name="Value">Paramvalue.</param>
        private void HandleOnParamAdded(object sender, string ParamName, object Value)
        {
            // With no subscribers the event field is null, so invoking it unchecked would throw.
            if (OnParamAdded != null) OnParamAdded(sender, ParamName, Value);
        }

        /// <summary>
        /// Method to OnParamDeleted Event. Calls the subscriber to OnParamDeleted.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="ParamName">Paramname in UpperCase.</param>
        private void HandleOnParamDeleted(object sender, string ParamName)
        {
            if (OnParamDeleted != null) OnParamDeleted(sender, ParamName);
        }

        /// <summary>
        /// Method to OnParamChanged Event. Calls the subscriber to OnParamChanged.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="ParamName">Paramname in UpperCase.</param>
        /// <param name="Value">Paramvalue.</param>
        private void HandleOnParamChanged(object sender, string ParamName, object Value)
        {
            if (OnParamChanged != null) OnParamChanged(sender, ParamName, Value);
        }

        /// <summary>
        /// Param list.
        /// </summary>
        private Hashtable fParams = new Hashtable();

        /// <summary>
        /// Private constructor. So only one instance can be created.
        /// </summary>
        private XSingletonParamHandler()
        {
        }

        /// <summary>
        /// Create a new instance or get an existing instance of XSingletonParamHandler.
        /// </summary>
        /// <returns>XSingletonParamHandler instance.</returns>
        public static XSingletonParamHandler GetInstance()
        {
            // Checking first without the lock avoids locking on every call once the instance
            // exists.
            if (fInstance == null)
            {
                lock (fLock)
                {
                    // Checked again inside the lock because another thread may have created the
                    // instance between the first check and taking the lock.
                    if (fInstance == null)
                        fInstance = new XSingletonParamHandler();
                }
            }

            return fInstance;
        }

        /// <summary>
        /// Indexer to access the params. Like a hashtable.
        /// </summary>
        /// <param name="index">Paramname.</param>
        /// <returns>Paramvalue.</returns>
        public object this[string index]
        {
            // A missing name throws instead of returning null, so a stored null can be told apart
            // from an absent name. A null index throws when upper-cased.
            get { lock (this) { index = index.ToUpper(); if (!fParams.ContainsKey(index)) { throw new Exception(string.Format("Der Parameter {0} wurde nicht gefunden.", index)); } return fParams[index]; } }
    	}

        #region Events

        /// <summary>
        /// Event, when a Param is added.
        /// </summary>
        public event OnParamAddedDel OnParamAdded;

        /// <summary>
        /// Event, when a Param is deleted.
        /// </summary>
        public event OnParamDeletedDel OnParamDeleted;

        /// <summary>
        /// Event, when a value of a param is changed.
        /// </summary>
        public event OnParamChangedDel OnParamChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Adds a new Param.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="ParamName">Add parametername.</param>
        /// <param name="Value">Paramvalue.</param>
        public void AddParam(object sender, string ParamName, object Value)
        {
            lock (this)
            {
                // Upper-casing before the duplicate check makes "Port" and "PORT" collide.
                // Subscribers receive the upper-cased name, not the caller's spelling.
                ParamName = ParamName.ToUpper();
                if (fParams.ContainsKey(ParamName)) { throw new Exception(string.Format("Der Parameter {0} existiert schon.", ParamName)); }
                fParams.Add(ParamName, Value);
                // Raised only after the add succeeded, and while the lock is held. Other threads
                // touching the store wait until all handlers return.
                HandleOnParamAdded(sender, ParamName, Value);
            }
        }

        /// <summary>
        /// Deletes a param.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="ParamName">Paramname.</param>
        public void DeleteParam(object sender, string ParamName)
        {
            lock (this)
            {
                ParamName = ParamName.ToUpper();
                if (!fParams.ContainsKey(ParamName)) { throw new Exception(string.Format("Der Parameter {0} wurde nicht gefunden.", ParamName)); }
                fParams.Remove(ParamName);
                HandleOnParamDeleted(sender, ParamName);
            }
        }

        /// <summary>
        /// Changes a param.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="ParamName">Paramname.</param>
        /// <param name="Value">Paramvalue.</param>
        public void ChangeParam(object sender, string ParamName, object Value)
        {
            lock (this)
            {
                ParamName = ParamName.ToUpper();
                if (!fParams.ContainsKey(ParamName)) { throw new Exception(string.Format("Der Parameter {0} wurde nicht gefunden.", ParamName)); }
                // The existence check above means ChangeParam never adds a new name, even though
                // indexer assignment would.
                fParams[ParamName] = Value;
                HandleOnParamChanged(sender, ParamName, Value);
            }
        }

        /// <summary>
        /// Checks if the param exists.
        /// </summary>
        /// <param name="ParamName">Paramname.</param>
        /// <returns>True for yes, false if no.</returns>
        public bool HasParam(string ParamName)
        {
            lock (this)
            {
                // Uses the same upper-casing as the other members, so the lookup ignores case.
                return fParams.ContainsKey(ParamName.ToUpper());
            }
        }

        /// <summary>
        /// Clears all params.
        /// </summary>
        public void Clear()
        {
            lock (this)
        	{
                // Clearing raises no OnParamDeleted events, so subscribers are not told that the
                // values are gone.
                fParams.Clear();
            }
        }

        #endregion

    }
}
