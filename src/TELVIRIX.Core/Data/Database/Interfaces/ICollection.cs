/*
 * Describes a collection keyed by TKey over a LiteDB connection, where every operation returns an
 * IntPtr.
 */
using System;
using System.Collections.Generic;
using LiteDB;

namespace TELVIRIX.Core.Data.Database.Interfaces
{
    interface ICollection<TModel, in TKey> where TModel : class
    {
        LiteDatabase Connection { get; }

        /// <summary>
        /// The looked-up model comes back through the out parameter, not the return value.
        /// </summary>
        IntPtr Get(out TModel model, TKey id);
        IntPtr Add(TModel item);
        IntPtr Update(TModel item);
        IntPtr AddOrUpdate(TModel item);
        IntPtr Remove(TKey id);
    }
}
