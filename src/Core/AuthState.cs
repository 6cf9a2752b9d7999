/*
 * Defines three authentication states: signed out, polling, signed in.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit.Core
{
    public enum AuthState { SignedOut, Polling, SignedIn }
}
