/*
 * Carries the outcome of a finish event: an ok/cancel flag, an integer id, an optional string
 * array, a TorveNix.TripleStr value and a caller-supplied object, all fixed at construction and
 * exposed read-only. The serv* properties read fixed positions of the string array and fall back
 * to an empty string when that position cannot be read.
 */
using System;

namespace RenvoTix
{
    public class Form6EndEventArgs : EventArgs
    {
        protected bool _okng;
        protected string[] _vals;
        protected int _svId;
        protected object _userObj;
        protected TorveNix.TripleStr _myAdd;
        /// <summary>
        /// Stores the array reference itself, so later changes the caller makes to vals are visible
        /// through infoList and the serv* properties.
        /// </summary>
        public Form6EndEventArgs(bool OkNg, int svId, string[] vals, TorveNix.TripleStr myAdd, object userobj)
        {
            _okng = OkNg;
            _vals = vals;
            _svId = svId;
            _myAdd = myAdd;
            _userObj = userobj;
        }
        /// <summary>
        /// If true, ok, if false, cancal.
        /// </summary>
        public bool result
        {
            get
            {
                return _okng;
            }
        }
        public bool isInfoExists
        {
            get
            {
                // Checks only for null, so an empty or short array still reports true even though
                // the serv* properties would then return empty strings.
                if (_vals != null)
                {
                    return true;
                }
                return false;
            }
        }
        public string[] infoList
        {
            get
            {
                return _vals;
            }
        }
        public int svId
        {
            get
            {
                return _svId;
            }
        }
        public object UserObj
        {
            get
            {
                return _userObj;
            }
        }
        public string servAddress
        {
            get
            {
                try
                {
                    // The catch turns both a null array and one too short for the index into "",
                    // so callers cannot tell a missing entry from an empty one.
                    return _vals[0];
                }
                catch
                {
                    return "";
                }
            }
        }
        public string servPort
        {
            get
            {
                try
                {
                    // Reading index 8 needs an array of at least nine entries; with, say, six
                    // entries, servUser and servPassw still work but this returns "".
                    return _vals[8];
                }
                catch
                {
                    return "";
                }
            }
        }
        public string servUser
        {
            get
            {
                try
                {
                    return _vals[5];
                }
                catch
                {
                    return "";
                }
            }
        }
        public string servPassw
        {
            get
            {
                try
                {
                    return _vals[6];
                }
                catch
                {
                    return "";
                }
            }
        }
        public string servDir
        {
            get
            {
                try
                {
                    return _vals[1];
                }
                catch
                {
                    return "";
                }
            }
        }
        public TorveNix.TripleStr relatingAddress
        {
            get
            {
                return _myAdd;
            }
        }
    }
}
