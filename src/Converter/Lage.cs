/*
 * Declares the states the main window can be in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Cysalix.Karte;

namespace Cysalix.Converter;

internal enum Lage { Leer, Misst, Liste, Laeuft, Fertig }
