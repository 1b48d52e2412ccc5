#region Using Directives

using System.Collections.Generic;

#endregion

namespace IxteVia
{
    /// <summary>
    /// One row of a Settings page. Pure data; no WinForms dependency.
    /// </summary>
    internal sealed record SettingRow(string Kind, string Label, string Help, string Act = "", string Value = null, bool On = false, string Action = null, string Act2 = null, string Action2 = null, bool Enabled = true, string Tip = null, bool Warn = false);

    /// <summary>
    /// A section groups rows under one title; Rows is read-only through this type, but callers
    /// still share the list instance passed in.
    /// </summary>
    internal sealed record SettingSection(string Id, string Title, IReadOnlyList<SettingRow> Rows);
}
