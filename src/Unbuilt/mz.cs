/*
 * Declares Game's nested class mz, an enumerator of objects that takes its state number when made
 * and keeps Unity objects and values of other Game types in private fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private sealed partial class mz : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int cjm;
            private object cjn;

            /// <summary>
            /// The only public field, so the creator sets cjo after construction.
            /// </summary>
            public Game cjo;

            private fs cjp;

            private fu cjq;

            private fw cjr;

            private fz cjs;

            private Transform cjt;

            private FoeModel cju;

            private Color cjv;

            private GameObject cjw;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public mz(int state)
            {
                cjm = state;
            }

            /// <summary>
            /// Empty, so disposing an mz releases nothing and leaves its fields as they were.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
