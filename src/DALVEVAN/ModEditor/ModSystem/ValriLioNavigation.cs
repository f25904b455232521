/*
 * Tracks one view session opened from management: BeginManagement stores the filter and selection,
 * RequestReturn arms a return only within that session, and TakeReturn yields the selection and
 * then resets all state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALVEVAN.ModEditor.ModSystem;
/// <summary>保存从管理界面发起的单次查看意图。</summary>
internal static class ValriLioNavigation{
 private static bool _returnRequested;
 internal static bool FromManagement{get; private set;}
 internal static string FilterModId{get; private set;}=""; static string _selectedModId="";
 internal static void BeginManagement(string filter,string selected){FilterModId=filter ?? ""; _selectedModId=selected ?? ""; FromManagement=true; _returnRequested=false;}
 internal static void Clear(){FilterModId=""; _selectedModId=""; FromManagement=false; _returnRequested=false;}
 internal static void ShowAll(){FilterModId="";}
 internal static void RequestReturn(){_returnRequested=FromManagement;}
 /// <summary>
 /// This call always clears the state, so a second call returns false with an empty selection.
 /// </summary>
 internal static bool TakeReturn(out string selected){selected=_selectedModId;bool request=_returnRequested;Clear();return request;}
 /// <summary>
 /// An empty modId keeps every catalog; otherwise either owner id may match, ignoring case, and
 /// repeats of the same lowercased owner and key keep only the first.
 /// </summary>
 internal static IReadOnlyList<ValriLioContentCatalog.Catalog> Catalogs(string modId)=>ValriLioContentCatalog.GetCatalogs().Where(catalog=>string.IsNullOrEmpty(modId)||catalog.OwnerModId.Equals(modId,StringComparison.OrdinalIgnoreCase)||catalog.EffectiveOwnerModId.Equals(modId,StringComparison.OrdinalIgnoreCase)).DistinctBy(catalog=>(catalog.OwnerModId.ToLowerInvariant(),catalog.Key)).ToArray();
}
