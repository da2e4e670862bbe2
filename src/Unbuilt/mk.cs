/*
 * Declares Game's nested class mk, an enumerator of objects whose state number cgv is set when it
 * is made; disposing it does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private sealed partial class mk : IEnumerator<object>, IEnumerator, IDisposable {
            /// <summary>
            /// Only cgx and logPath are public, so whoever makes an mk fills them in after
            /// construction.
            /// </summary>
            int cgv; object cgw; public Game cgx; public string logPath; HealHost cgy; DwVm cgz; int cha; int chb; int chc; MapData[] chd; int che;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public mk(int initialState) {
                cgv = initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IDisposable.Dispose() {
            }
        }
    }
}
