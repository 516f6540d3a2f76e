using System;
using System.Reflection;

namespace Drarator.Library
{
    public static class Extensions
    {
        /// <summary>
        /// Creates a T through its constructor that takes a connection string, public or not.
        /// </summary>
        public static T CreateInstance<T>(string connectionString)
        {
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { connectionString }, null);
        }
    }
}
