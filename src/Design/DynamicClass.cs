/*
 * Provides a base class whose ToString lists its public instance properties. Also defines
 * DynamicProperty, a fixed name-and-type pair with a TypeChange flag.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace com.galnotia.sw.core.net.http.StringToExpression.Design
{
    public abstract class DynamicClass
    {
        /// <summary>
        /// Reflects over the runtime type, so subclass properties appear: an object with A=1 and
        /// B="x" prints "{A=1, B=x}", and a null value prints nothing after '='.
        /// </summary>
        public override string ToString()
        {
            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            for (int i = 0; i < props.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(props[i].Name);
                sb.Append("=");
                sb.Append(props[i].GetValue(this, null));
            }
            sb.Append("}");
            return sb.ToString();
        }
    }

    public class DynamicProperty
    {
        string name;
        Type type;
        bool typeChange = false;

        /// <summary>
        /// Name and type must be non-null; all three values are fixed once constructed.
        /// </summary>
        public DynamicProperty(string name, Type type, bool typeChange = false)
        {
            if (name == null) throw new ArgumentNullException("name");
            if (type == null) throw new ArgumentNullException("type");
            this.name = name;
            this.type = type;
            this.typeChange = typeChange;
        }

        public string Name
        {
            get { return name; }
        }

        public Type Type
        {
            get { return type; }
        }

        public bool TypeChange
        {
            get { return typeChange; }
        }
    }
}
