/*
 * Raises a preview stage for a map style pack around one card. The scene's lighting and
 * environment are recorded once; each new pack or card then replaces the old stage root with a
 * fresh board, scenery, body and key light. Scene directional lights are switched off and kept in
 * _dimmed, and the pack's sky goes to ApplyEnvironment last.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALLATRO.Game
{
    public sealed partial class StylePreview
    {
        /// <summary>Bring the stage up wearing <paramref name="packId"/> around <paramref name="card"/>:
        /// the first call saves the scene's environment and puts its directional lights out; a new
        /// pack or card rebuilds the stage, the same one leaves it as it stands.</summary>
        public void Show(string packId, Sim.Card card)
        {
            if (!_shown)
            {
                // Captured only on the first call, before anything below changes RenderSettings,
                // so _saved holds the scene's own values and not the stage's.
                _saved = new Environment
                {
                    Skybox = RenderSettings.skybox, Mode = RenderSettings.ambientMode,
                    Intensity = RenderSettings.ambientIntensity, Light = RenderSettings.ambientLight,
                    Sky = RenderSettings.ambientSkyColor, Equator = RenderSettings.ambientEquatorColor,
                    Ground = RenderSettings.ambientGroundColor, Reflection = RenderSettings.defaultReflectionMode,
                    ReflectionIntensity = RenderSettings.reflectionIntensity, Fog = RenderSettings.fog,
                    Sun = RenderSettings.sun,
                };
                UnityEngine.Camera main = UnityEngine.Camera.main;
                // Falls back to 60 when no camera is tagged main.
                _savedFov = main != null ? main.fieldOfView : 60f;
                _shown = true;
            }
            // With a stage up, the same pack and card index keep the stage as it is.
            if (_root != null && packId == _packId && card.Index == _card) return;
            if (_root != null)
            {
                // Destroy only takes effect at the end of the frame, so the old stage is hidden
                // first to keep it from drawing beside the new one.
                _root.SetActive(false);
                Object.Destroy(_root);
            }

            MapStylePack pack = MapStyles.Load(packId);
            _packId = packId;
            _card = card.Index;
            _root = new GameObject("StylePreview");
            _root.transform.position = _origin;
            _board = Build(pack, card);
            _board.transform.SetParent(_root.transform, false);
            // The stage has one door, at the Door cell, on the side SideOf gives for Down, and it
            // is the only door the scenery ring is narrowed for.
            var doors = new List<SceneryLayout.Door> { new SceneryLayout.Door { X = Door.x, Y = Door.y, Side = SceneryLayout.SideOf(Sim.Direction.Down) } };
            Scenery = SceneryRig.Build(_board.transform, pack, W, H, doors,
                SceneryLayout.Seed(pack != null ? pack.ContentHash : "", card.ToString(), 0), null, Still);

            // With no body factory, or one that returns null, the stage is built without a body.
            _body = _makeBody != null ? _makeBody() : null;
            if (_body != null)
            {
                _body.transform.SetParent(Cell(_board, Player), false);
                _body.transform.localPosition = Vector3.zero;
                // The body is turned half round on the Player cell and scaled by BodyScale on top
                // of the scale the factory gave it.
                _body.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                _body.transform.localScale *= BodyScale;
            }

            _key = new GameObject("Preview Key Light").AddComponent<Light>();
            _key.transform.SetParent(_root.transform, false);
            _key.transform.rotation = Quaternion.Euler(KeyRotation);
            _key.type = LightType.Directional;
            _key.intensity = KeyIntensity;
            _key.color = KeyColor;
            _key.shadows = LightShadows.Soft;
            _key.shadowStrength = ShadowStrength;
            // Only enabled directional lights on active objects are switched off. One that is
            // already off is skipped, so a rebuild does not add it to _dimmed twice.
            foreach (Light scene in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude))
            {
                if (scene == _key || scene.type != LightType.Directional || !scene.enabled) continue;
                scene.enabled = false;
                _dimmed.Add(scene);
            }
            RenderSettings.sun = _key;
            RenderSettings.fog = false;

            _sky = pack != null ? pack.Sky : null;
            _skyFloor = pack != null ? pack.SkyFloor : default;
            ApplyEnvironment(pack);
        }

        /// <summary>A stage tile: the pack's floor as the board wears it at epoch 0.</summary>
        private static Material FloorMaterial(MapStylePack pack, Sim.Card card, int x, int z)
            => MatchView.FloorTile(pack, card.Index, 0, x, z, false, new Vector2Int(x, z) == Door);
    }
}
