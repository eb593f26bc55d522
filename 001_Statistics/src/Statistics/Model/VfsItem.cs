/*
 * A value identified by a URL and an optional owner, with case-insensitive ordering, equality and
 * hashing so that instances can be sorted, compared and used as keys. A null or empty owner makes
 * the item global; any other owner makes it personal.
 */
using System;

namespace Statistics.Model {
    public struct VfsItem : IComparable<VfsItem>, IEquatable<VfsItem> {
        public string Url { get; set; }
        public string Owner { get; set; }
        public bool IsPersonal {
            get { return !String.IsNullOrEmpty(Owner); }
        }
        public bool IsGlobal {
            get { return String.IsNullOrEmpty(Owner); }
        }

        #region IComparable<VfsItem> Members
        /// <summary>
        /// Sorts by URL first and uses the owner only to break ties, both ignoring case.
        /// </summary>
        public int CompareTo(VfsItem other) {
            int ret = String.Compare(Url, other.Url, StringComparison.InvariantCultureIgnoreCase);
            if (ret == 0)
                ret = String.Compare(Owner, other.Owner, StringComparison.InvariantCultureIgnoreCase);
            return ret;
        }
        #endregion

        #region IEquatable<VfsItem> Members
        public bool Equals(VfsItem other) {
            return String.Equals(Url, other.Url, StringComparison.InvariantCultureIgnoreCase) && String.Equals(Owner, other.Owner, StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion

        public override bool Equals(object obj) {
            if(!(obj is VfsItem))
                return false;
            return Equals((VfsItem)obj);
        }
        public static bool operator ==(VfsItem a, VfsItem b) { return a.Equals(b); }
        public static bool operator !=(VfsItem a, VfsItem b) { return !a.Equals(b); }
        public override int GetHashCode() {
            // Upper-casing both parts and treating null as empty keeps the hash consistent with
            // the case-insensitive Equals.
            return (Url??string.Empty).ToUpperInvariant().GetHashCode() ^ (Owner ?? string.Empty).ToUpperInvariant().GetHashCode();
        }

        public override string ToString() {
            // Global items print as the bare URL; personal items print as "url(owner)", for
            // example "/a(x)".
            if(string.IsNullOrEmpty(Owner))
                return Url;
            return string.Format("{0}({1})", Url, Owner);
        }
    }
}
