using CommunityToolkit.Mvvm.ComponentModel;

namespace TellaLor.Shop.UI;

/// <summary>An entry in the sidebar rail — either a link or a group heading.</summary>
public abstract class RailEntry : ObservableObject;
