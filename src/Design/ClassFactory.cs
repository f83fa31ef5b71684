/*
 * Builds and caches run-time classes keyed by their property sets. GetDynamicClass wraps the
 * requested properties in a Signature. Under a lock on the cache, it returns the Type already
 * built for an equal signature, or has CreateDynamicClass emit a new one into the single module
 * made by the private constructor. CreateDynamicClass defines a backing field and an accessor pair
 * for each property. It then passes the fields, in property order, to DefineEquals and
 * DefineGetHashCode, so both methods cover the same fields before CreateType finishes the type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace com.galnotia.sw.core.net.http.StringToExpression.Design
{
    /// <summary>
    /// Emits at run time the classes that Select and GroupBy build their results and keys from: a
    /// public class derived from DynamicClass with one read-write property for each
    /// DynamicProperty, and Equals and GetHashCode over all of them, so that two instances with
    /// the same values group together. The same property set always gives the same Type.
    /// </summary>
    public class ClassFactory
    {
        /// <summary>
        /// The only instance, because the constructor is private. Every caller therefore shares one
        /// module, one cache and one name counter.
        /// </summary>
        public static readonly ClassFactory Instance = new ClassFactory();

        readonly ModuleBuilder module;
        /// <summary>
        /// Maps each property set, through Signature's equality, to the Type emitted for it. It is
        /// read and written only under the lock on itself.
        /// </summary>
        readonly Dictionary<Signature, Type> classes = new Dictionary<Signature, Type>();
        /// <summary>
        /// Numbers the emitted types. It is incremented only inside the lock in GetDynamicClass, so
        /// no two types in the module get the same name.
        /// </summary>
        int classCount;

        private ClassFactory()
        {
            // With Run access the assembly lives in memory for execution only and is not saved.
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("DynamicClasses"), AssemblyBuilderAccess.Run);
            module = assembly.DefineDynamicModule("Module");
        }

        public Type GetDynamicClass(IEnumerable<DynamicProperty> properties)
        {
            var signature = new Signature(properties);
            // Lookup and creation share one lock, so two threads asking for the same properties
            // cannot both emit a class for them.
            lock (classes)
            {
                Type type;
                if (!classes.TryGetValue(signature, out type))
                {
                    type = CreateDynamicClass(signature.properties);
                    classes.Add(signature, type);
                }
                return type;
            }
        }

        Type CreateDynamicClass(DynamicProperty[] properties)
        {
            // Prefix increment: the first class is DynamicClass1, the second DynamicClass2.
            var name = "DynamicClass" + ++classCount;
            var typeBuilder = module.DefineType(name, TypeAttributes.Class | TypeAttributes.Public, typeof(DynamicClass));
            // This public parameterless constructor is the only constructor, so instances are
            // created without arguments and filled through the property setters.
            typeBuilder.DefineDefaultConstructor(MethodAttributes.Public);

            var fields = new FieldInfo[properties.Length];
            for (int i = 0; i < properties.Length; i++)
                fields[i] = DefineProperty(typeBuilder, properties[i]);

            DefineEquals(typeBuilder, fields);
            DefineGetHashCode(typeBuilder, fields);
            return typeBuilder.CreateType();
        }

        static FieldInfo DefineProperty(TypeBuilder typeBuilder, DynamicProperty property)
        {
            const MethodAttributes accessorAttributes = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;
            // The private backing field takes the property name with an underscore in front; for
            // example, property City gets field _City.
            var field = typeBuilder.DefineField("_" + property.Name, property.Type, FieldAttributes.Private);
            var propertyBuilder = typeBuilder.DefineProperty(property.Name, PropertyAttributes.HasDefault, property.Type, null);

            // SpecialName together with the get_ and set_ names marks these methods as property
            // accessors. The getter loads this, reads the field and returns it.
            var getter = typeBuilder.DefineMethod("get_" + property.Name, accessorAttributes, property.Type, Type.EmptyTypes);
            var il = getter.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);

            // The setter returns void and stores its single argument into the field on this.
            var setter = typeBuilder.DefineMethod("set_" + property.Name, accessorAttributes, null, new[] { property.Type });
            il = setter.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Ret);

            propertyBuilder.SetGetMethod(getter);
            propertyBuilder.SetSetMethod(setter);
            // The field is returned so that Equals and GetHashCode can read it directly.
            return field;
        }

        /// <summary>
        /// Equals is true for another instance of the same class whose every field is equal by
        /// EqualityComparer&lt;T&gt;.Default.
        /// </summary>
        static void DefineEquals(TypeBuilder typeBuilder, FieldInfo[] fields)
        {
            var method = typeBuilder.DefineMethod("Equals", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(bool), new[] { typeof(object) });
            var il = method.GetILGenerator();
            var other = il.DeclareLocal(typeBuilder);
            var notEqual = il.DefineLabel();

            // isinst yields null for a null argument or for any object that is not of this emitted
            // class. That null branches to false before any field is read.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Isinst, typeBuilder);
            il.Emit(OpCodes.Stloc, other);
            il.Emit(OpCodes.Ldloc, other);
            il.Emit(OpCodes.Brfalse, notEqual);
            // For each field the code pushes the comparer for the field's type, this instance's
            // field and the other instance's field, then calls Equals(T, T). The first false
            // result jumps to notEqual, so later fields are skipped. With no fields, any two
            // instances of the class are equal.
            foreach (var field in fields)
            {
                var comparer = typeof(EqualityComparer<>).MakeGenericType(field.FieldType);
                il.Emit(OpCodes.Call, comparer.GetProperty("Default").GetGetMethod());
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, field);
                il.Emit(OpCodes.Ldloc, other);
                il.Emit(OpCodes.Ldfld, field);
                il.Emit(OpCodes.Callvirt, comparer.GetMethod("Equals", new[] { field.FieldType, field.FieldType }));
                il.Emit(OpCodes.Brfalse, notEqual);
            }
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Ret);
            il.MarkLabel(notEqual);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
        }

        static void DefineGetHashCode(TypeBuilder typeBuilder, FieldInfo[] fields)
        {
            var method = typeBuilder.DefineMethod("GetHashCode", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(int), Type.EmptyTypes);
            var il = method.GetILGenerator();
            // The hash starts at 0. For each field it is multiplied by the constant c and the
            // field's hash is added. One field with hash h gives 0 * c + h = h, and two fields
            // give h1 * c + h2. The IL mul and add do not check for overflow, so the result wraps.
            // A class with no fields hashes to 0.
            il.Emit(OpCodes.Ldc_I4_0);
            foreach (var field in fields)
            {
                var comparer = typeof(EqualityComparer<>).MakeGenericType(field.FieldType);
                il.Emit(OpCodes.Ldc_I4, -1521134295);
                il.Emit(OpCodes.Mul);
                il.Emit(OpCodes.Call, comparer.GetProperty("Default").GetGetMethod());
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldfld, field);
                il.Emit(OpCodes.Callvirt, comparer.GetMethod("GetHashCode", new[] { field.FieldType }));
                il.Emit(OpCodes.Add);
            }
            il.Emit(OpCodes.Ret);
        }
    }
}
