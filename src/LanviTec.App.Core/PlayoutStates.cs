namespace LanviTec.App;

/// <summary>Alarm şeridindeki bir uyarının önemi.</summary>
public enum AlarmLevel { Info, Warning, Error }

/// <summary>Sistem durum noktası: yeşil, turuncu, kırmızı.</summary>
public enum SystemHealth { Ok, Warning, Error }

/// <summary>GİRİŞLER panelinin alt sekmeleri; ad, dosyaya yazılan ve düğmelerin Tag'inde duran değerdir.</summary>
public enum InputsTab { Ndi, Omt, Network, Web }

/// <summary>Sol kaynak panelinde açık olan kaynak.</summary>
public enum LeftPanelMode { Media, Camera, Ndi, Web, Playlist }

/// <summary>SİSTEM panelinde gösterilen liste.</summary>
public enum SystemPanelView { AlarmHistory, AppLog, AsRun }
