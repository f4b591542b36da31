using System;
using System.Collections.Generic;

namespace solreDor.Instructions.SPServer.Helpers
{
    public static class ObjectHelper
    {
        public static void ForEach<T>(List<T> items, Action<T> action)
        {
            items.ForEach(action);
        }
    }
}
