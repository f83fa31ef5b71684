/*
 * Gives a list of DynamicProperty values equality by name and type, so it can serve as a key in
 * hashed collections.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods;

namespace com.galnotia.sw.core.net.http.StringToExpression.Design
{
    class Signature : IEquatable<Signature>
    {
        public DynamicProperty[] properties;
        public int hashCode;

        /// <summary>
        /// The hash XORs each property's name and type hashes, so it ignores order. Equals requires
        /// the same names and types in the same positions. Equal signatures therefore always share
        /// a hash, while reordered ones can share a hash without being equal.
        /// </summary>
        public Signature(IEnumerable<DynamicProperty> properties)
        {
            this.properties = properties.ToArray();
            hashCode = 0;
            foreach (DynamicProperty p in properties)
            {
                hashCode ^= p.Name.GetHashCode() ^ p.Type.GetHashCode();
            }
        }

        public override int GetHashCode()
        {
            return hashCode;
        }

        public override bool Equals(object obj)
        {
            return obj is Signature ? Equals((Signature)obj) : false;
        }

        public bool Equals(Signature other)
        {
            if (properties.Length != other.properties.Length) return false;
            for (int i = 0; i < properties.Length; i++)
            {
                if (properties[i].Name != other.properties[i].Name ||
                    properties[i].Type != other.properties[i].Type) return false;
            }
            return true;
        }
    }
}
