/*
 * Keeps a mail's New, Fwd, Re and Rr marks as bits of one int, and converts the Re, Fwd and Rr
 * bits to and from a text column such as "Re:, Fwd:". Each property sets or clears a single bit.
 * The static helpers parse and build that text, and merge new bits into the reFwd element of an
 * XML block. The New bit never appears in the text form.
 */
namespace KjTcpIp
{
	using System;
	using System.Text;
    public class mailFlags
    {
        /// <summary>
        /// Bit values for the four marks; New is kept in the int but left out of the text column.
        /// </summary>
        private const int       C_flagNew       = 1;
        private const int       C_flagFwd       = 2;
        private const int       C_flagRe        = 4;
        private const int       C_flagRr        = 8;
        private const string    C_eltag_reFwd   = "reFwd";
        private int     _flags;
        public mailFlags()
        {
            _flags  = 0;
        }
        public bool New
        {
            get
            {
                if ((_flags & C_flagNew) == C_flagNew)
                {
                    return true;
                }
                return false;
            }
            set
            {
                // Sets or clears only this bit and keeps the others; the other three properties
                // work the same way.
                _flags  = value ? (_flags | C_flagNew) : (_flags & ~C_flagNew);
            }
        }
        public bool Re
        {
            get
            {
                if ((_flags & C_flagRe) == C_flagRe)
                {
                    return true;
                }
                return false;
            }
            set
            {
                _flags  = value ? (_flags | C_flagRe) : (_flags & ~C_flagRe);
            }
        }
        public bool Fwd
        {
            get
            {
                if ((_flags & C_flagFwd) == C_flagFwd)
                {
                    return true;
                }
                return false;
            }
            set
            {
                _flags  = value ? (_flags | C_flagFwd) : (_flags & ~C_flagFwd);
            }
        }
        public bool Rr
        {
            get
            {
                if ((_flags & C_flagRr) == C_flagRr)
                {
                    return true;
                }
                return false;
            }
            set
            {
                _flags  = value ? (_flags | C_flagRr) : (_flags & ~C_flagRr);
            }
        }
        public string asString
        {
            get
            {
                // Only Re, Fwd and Rr are rendered, so a value holding only New gives an empty
                // string.
                return get_reFwdColumnString(_flags);
            }
        }
        public int asInt
        {
            get
            {
                return _flags;
            }
        }
        /// <summary>
        /// Masks the stored flags in place and returns the result; for example, 7 masked with 3
        /// leaves 3.
        /// </summary>
        public int BitAnd(int flags)
        {
            return _flags = _flags & flags;
        }
        static public int get_reFwdColumnInt(string flags)
        {
            if (flags == null)
            {
                return 0;
            }
            int retVal = 0;
            // Each marker is found by substring anywhere in the text, so order and separators
            // don't matter; a null string gives 0.
            if (flags.IndexOf("Re:") >= 0)
            {
                retVal  |= C_flagRe;
            }
            if (flags.IndexOf("Fwd:") >= 0)
            {
                retVal  |= C_flagFwd;
            }
            if (flags.IndexOf("Rr:") >= 0)
            {
                retVal  |= C_flagRr;
            }
            return retVal;
        }
        static public string get_reFwdColumnString(int flags)
        {
            // Output is always in the order Re, Fwd, Rr, separated by ", "; for example, 14 gives
            // "Re:, Fwd:, Rr:".
            StringBuilder   buf = new StringBuilder(128);
            if ((flags & C_flagRe) == C_flagRe)
            {
                buf.Append("Re:");
            }
            if ((flags & C_flagFwd) == C_flagFwd)
            {
                if (buf.Length > 0)
                {
                    buf.Append(", ");
                }
                buf.Append("Fwd:");
            }
            if ((flags & C_flagRr) == C_flagRr)
            {
                if (buf.Length > 0)
                {
                    buf.Append(", ");
                }
                buf.Append("Rr:");
            }
            return buf.ToString();
        }
        static public bool updateXml_reFwd(TorveNix.KjString blk, int flags)
        {
            // Exceptions from reading or writing the element are swallowed and reported as false.
            try
            {
                string  strVal  = blk.Xml_getElement(C_eltag_reFwd, "");
                int     intVal  = get_reFwdColumnInt(strVal);
                // Merges rather than replaces: bits already in the element are kept and new ones
                // are added, so no flag is ever removed. For example, element "Re:" with flags 2
                // gives 6, which is written as "Re:, Fwd:" and returns true.
                int     wrVal   = intVal | flags;
                // Nothing is written when the merge adds no bit, and the return value tells the
                // caller whether blk changed.
                if (wrVal == intVal)
                {   // No change
                    return false;
                }
                blk.setXml(C_eltag_reFwd, get_reFwdColumnString(wrVal));
                return true;
            }
            catch
            {
            }
            return false;
        }
    }
}
