/*
 * Holds the card's actions as public delegate fields, each preset to a no-op so the card can call
 * any of them before the caller assigns a replacement.
 */
using System;

namespace Cysalix.Converter;

/// <summary>
/// Was die Karte auslösen kann. Jede Handlung ist vorab leer belegt und wird
/// vom Aufrufer ersetzt.
/// </summary>
internal sealed class Handlungen
{
    public Action<bool> Waehlen = _ => { };
    public Action Probelauf = () => { }, Umwandeln = () => { }, Anhalten = () => { };
    public Action BerichtSichern = () => { }, BerichtOeffnen = () => { };
    public Action Weiter = () => { };
    public Action Ueber = () => { };
    public Action<string> ZielWaehlen = _ => { };
}
