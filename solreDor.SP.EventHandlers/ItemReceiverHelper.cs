/*
 * Static helpers that attach, remove and look up event receivers on a SharePoint list. The Type
 * overload of AttachEventReciever takes class and assembly names from the handler type and passes
 * them to the string overload, which adds one receiver per listed event type. FindEventReceiver is
 * what EventReceiversInstruction uses to pick a receiver to delete.
 */
namespace solreDor.SP.EventHandlers
{
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;

    public class ItemReceiverHelper
    {
        public ItemReceiverHelper()
        {
        }

        public static void AttachEventReciever(SPList list, Type Handler, List<SPEventReceiverType> events)
        {
            // FullName is the full display name with version, culture and public key token, passed
            // on unchanged.
            string assemblyName = Handler.Assembly.FullName;
            string className = Handler.FullName;
            AttachEventReciever(list, className, assemblyName, events);
        }

        public static void AttachEventReciever(SPList List, string ClassName, string AssemblyName, List<SPEventReceiverType> events)
        {
            foreach (SPEventReceiverType type in events)
            {
                // There is no duplicate check, so a type listed twice or a repeated call adds
                // another receiver.
                List.EventReceivers.Add(type, AssemblyName, ClassName);
            }
        }

        public static void ClearEventRecievers(SPList list)
        {
            if (list.EventReceivers.Count > 0)
            {
                // The count is taken once and index 0 is deleted on each pass, since every
                // deletion shifts the rest forward; with three receivers, three passes each remove
                // the current first one.
                int count = list.EventReceivers.Count;
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        SPEventReceiverDefinition definition = list.EventReceivers[0];
                        definition.Delete();
                    }
                    catch (Exception exception)
                    {
                        // A failed deletion is shown and the loop continues, so the next pass
                        // tries the same first receiver again.
                        MessageBox.Show(exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when nothing matches. Without a usable id and with an empty name, the first
        /// receiver of the given type is returned, of the class and assembly when they are given.
        /// </summary>
        public static SPEventReceiverDefinition FindEventReceiver(Guid id, SPEventReceiverDefinitionCollection receivers, string name, string className, string assembly, SPEventReceiverType type)
        {
            SPEventReceiverDefinition item = null;
            // The id is checked for existence before indexing; an empty or missing id falls
            // through to matching by the other fields.
            if (id != Guid.Empty && receivers.EventReceiverDefinitionExist(id))
            {
                item = receivers[id];
            }
            else
            {
                if (!string.IsNullOrEmpty(name))
                {
                    // With a name, all four fields must match exactly, so a null class or assembly
                    // only matches receivers whose value is also null.
                    item = (from d in receivers.OfType<SPEventReceiverDefinition>()
                            where d.Name == name && d.Type == type && d.Class == className && d.Assembly == assembly
                            select d).FirstOrDefault();
                }
                else
                {
                    item = (from d in receivers.OfType<SPEventReceiverDefinition>()
                            where d.Type == type && (string.IsNullOrEmpty(className) || d.Class == className) && (string.IsNullOrEmpty(assembly) || d.Assembly == assembly)
                            select d).FirstOrDefault();
                }
            }
            return item;
        }
    }
}
