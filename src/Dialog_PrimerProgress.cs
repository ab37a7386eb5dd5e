/*
 * Keeps a small popup pinned near the top-right while the component reports a generation in
 * flight. Every frame it checks IsInFlight and closes itself once that goes false or no component
 * was given, so nothing else has to dismiss it. It neither pauses the game nor absorbs clicks
 * around it. Only its Cancel button stops the generation.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace FictionPrimer
{
    // Corner-anchored, non-blocking "Writing the primer..." window. Pinned top-right so the
    // player can still read other UI while the async generation completes.
    public class Dialog_PrimerProgress : Window
    {
        private readonly PrimerGameComponent comp;

        public Dialog_PrimerProgress(PrimerGameComponent comp)
        {
            this.comp = comp;
            absorbInputAroundWindow = false;
            forcePause = false;
            closeOnAccept = false;
            closeOnCancel = false;
            doCloseX = false;
            doCloseButton = false;
            draggable = true;
            preventCameraMotion = false;
            layer = WindowLayer.Super;
        }

        public override Vector2 InitialSize => new Vector2(360f, 96f);

        /// <summary>
        /// On a 1920-wide screen the window is placed at x 1920 - 360 - 20 = 1540, y 100.
        /// </summary>
        protected override void SetInitialSizeAndPosition()
        {
            // Right edge, slightly below the top HUD strip.
            windowRect = new Rect(UI.screenWidth - InitialSize.x - 20f, 100f,
                                  InitialSize.x, InitialSize.y);
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (comp == null || !comp.IsInFlight)
            {
                Close();
                return;
            }

            Widgets.Label(new Rect(0f, 0f, inRect.width, 28f),
                "FictionPrimer_LoadingLabel".Translate());

            // closeOnCancel = false above keeps Esc from closing this window.
            // Only the explicit Cancel button stops generation.
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 32f, inRect.width, 30f), "Cancel"))
            {
                // Cancels first, then closes; with the generation no longer in flight, the
                // self-closing check above would also apply on the next frame.
                comp.CancelGeneration();
                Close();
            }
        }
    }
}
