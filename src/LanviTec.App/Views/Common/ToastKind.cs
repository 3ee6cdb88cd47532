namespace LanviTec.App.Views.Common;

/// <summary>Toast'lar için anlam seçer.</summary>
public enum ToastKind { Info, Success, Error }
