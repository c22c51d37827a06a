using ALLATRO.Game.Dye;
using ALLATRO.Game.Outfits;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    public partial class TitleController
    {
        /// <summary>
        /// Opens the settings panel; closing it puts the main menu back.
        /// </summary>
        private void OpenSettings()
        {
            _menu.OpenSettings(false, ShowMenu);
        }

        // --- body ---

        // plain: no composition and no outfit — the bare default body.
        private void SpawnBody(bool plain = false)
        {
            if (Turntable == null) Turntable = transform;

            var lib = VisualLibrary.LoadOrNull();
            int kind = plain ? 0 : (int)BodyArchetypes.Sanitize(DyeStore.LocalBody);
            var prefab = lib != null ? lib.GetBody(kind) : null;
            if (prefab == null)
            {
                Debug.LogWarning("[G2] Title: no body prefab in the visual library");
                return;
            }

            _body = Instantiate(prefab, Turntable);
            _body.name = "Body";
            _body.transform.localPosition = Vector3.zero;
            _body.transform.localRotation = Quaternion.identity;

            // The saved dye (and any outfit) goes on the body the player sees.
            if (!plain && DyeStore.TryGetLocalTextures(out var albedo, out var secondary, out var crest,
                out var sleeve, out var busyAlbedo, out var busySecondary, out var busyCrest, out var busySleeve,
                out var rackAlbedo, out var rackSecondary))
            {
                DyeComposer.ApplyTo(_body, albedo, secondary, crest, sleeve,
                    busyAlbedo, busySecondary, busyCrest, busySleeve, rackAlbedo, rackSecondary);
                OutfitRig.Dress(_body, DyeStore.LocalOutfit, kind, OutfitContext.Play);
            }
        }
    }
}
