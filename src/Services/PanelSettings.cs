namespace CalbeFen.Launcher.Services;

/// <summary>Interruptor del panel de Ajustes del cliente.</summary>
public sealed record PanelToggle(string Key, string Label, string Hint, bool Default);

/// <summary>Valor de texto del panel de Ajustes: su valor por defecto y si puede quedar
/// vacío.</summary>
public sealed record PanelKey(string Key, string Label, string Default, bool AllowEmpty);
