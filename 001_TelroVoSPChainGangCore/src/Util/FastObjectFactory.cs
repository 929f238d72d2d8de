using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace TelroVo.SPChainGang.Core.Util
{
    /// <summary>
    /// Class FastObjectFactory.
    /// </summary>
    public static class FastObjectFactory
    {
        private readonly static object lockObject = new object();
        static readonly Dictionary<string, object> cachedDelegates = new Dictionary<string, object>();

        /// <summary>
        /// Creates the object.
        /// </summary>
        /// <typeparam name="TArgs">The type of the T args.</typeparam>
        /// <param name="type">The type.</param>
        /// <param name="constructorArg">The constructor arg.</param>
        /// <returns>System.Object.</returns>
        public static object CreateObject<TArgs>(Type type, TArgs constructorArg)
        {
            object compiled;
            // One constructor delegate is cached per pair of target type and argument type.
            string key = string.Format("{0}_{1}", type.FullName, typeof(TArgs).FullName);

            // The cache is read and written under the lock, since the timer runs jobs on several
            // threads at once.
            lock (lockObject)
            {
                if (!cachedDelegates.TryGetValue(key, out compiled))
                {
                    compiled = BuildConstructor<TArgs>(type);
                    cachedDelegates.Add(key, compiled);
                }
            }

            // The target type must have a public constructor taking exactly one TArgs parameter.
            return ((Func<TArgs, object>)compiled)(constructorArg);
        }

        /// <summary>
        /// Creates the object.
        /// </summary>
        /// <typeparam name="TArgs">The type of the T args.</typeparam>
        /// <typeparam name="TResult">The type of the T result.</typeparam>
        /// <param name="constructorArg">The constructor arg.</param>
        /// <returns>TResult.</returns>
        public static TResult CreateObject<TArgs, TResult>(TArgs constructorArg)
        {
            return (TResult)CreateObject(typeof(TResult), constructorArg);
        }

        /// <summary>
        /// Builds the constructor.
        /// </summary>
        /// <typeparam name="TArgs">The type of the T args.</typeparam>
        /// <param name="type">The type.</param>
        /// <returns>Func{``0``, System.Object}.</returns>
        private static Func<TArgs, object> BuildConstructor<TArgs>(Type type)
        {
            DynamicMethod method = new DynamicMethod(String.Format("{0}_DynamicConstructor",
                type.FullName), type, new Type[] { typeof(TArgs) }, type.Module);
            ILGenerator il = method.GetILGenerator();
            ConstructorInfo ctor = type.GetConstructor(new Type[] { typeof(TArgs) });
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Newobj, ctor);
            il.Emit(OpCodes.Ret);
            return (Func<TArgs, object>)method.CreateDelegate(typeof(Func<TArgs, object>));
        }
    }
}
