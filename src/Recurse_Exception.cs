using System;

/// <summary> Infinite recursive dependency exception </summary>
internal sealed class Recurse_Exception: Exception {}
