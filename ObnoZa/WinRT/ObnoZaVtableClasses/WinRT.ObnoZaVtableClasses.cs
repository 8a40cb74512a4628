/*
 * Tells the WinRT interop layer which COM interfaces to expose for the DesignTemplatesItemTemplate
 * type by pairing the INotifyPropertyChanged interface ID with its ABI vtable pointer.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using ObnoZa.Components;

namespace WinRT.ObnoZaVtableClasses
{
    sealed class ObnoZa_Components_DesignTemplatesItemContainer_DesignTemplatesItemTemplateWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // The array holds one entry, so INotifyPropertyChanged is the one interface this list
            // adds.
            return new ComWrappers.ComInterfaceEntry[]
            {
                new ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID,
                    Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
