/*
 * Holds the player's draft of a creation: its description and an optional reference image. A pick
 * runs in steps: PickReference opens the dialog, Pump is called each frame until the dialog
 * answers, and then SetReference checks the file, decodes it, shrinks it and keeps the small
 * texture, its file name and its JPEG bytes. Make moves the draft to Result only when the
 * description has non-blank text and no pick is open. Dispose ends any pick and destroys the kept
 * texture.
 */
using System;
using System.IO;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// The player's draft of a new creation: a description and an optional reference image
    /// picked from disk. The image is kept shrunk to <see cref="KeptSide"/> and as a JPEG.
    /// </summary>
    public sealed class CreateDraft
    {
        public const int MaxChars = 60;
        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes. The file length is checked before reading, so a
        /// larger file is never loaded.
        /// </summary>
        public const long MaxBytes = 20 * 1024 * 1024;
        /// <summary>
        /// This is checked on the decoded size: 8192 pixels on a side passes, and 8193 is refused
        /// as too big.
        /// </summary>
        public const int MaxSide = 8192;
        public const int KeptSide = 1024;

        public static readonly string[] Extensions = { "png", "jpg", "jpeg" };

        public enum Step { Write, Result }

        public readonly CreateKind Kind;
        /// <summary>
        /// This starts at Write, the enum's default, and Make moves it to Result.
        /// </summary>
        public Step Current;

        public Texture2D Reference { get; private set; }
        public string ReferenceName { get; private set; }
        public byte[] ReferenceJpeg { get; private set; }

        /// <summary>True while the file dialog is open.</summary>
        public bool Picking { get; private set; }

        public string Description = "";

        public CreateDraft(CreateKind kind)
        {
            Kind = kind;
        }

        public bool CanMake { get { return !string.IsNullOrWhiteSpace(Description); } }

        public void Make()
        {
            if (CanMake && !Picking)
                Current = Step.Result;
        }

        public void PickReference(string title)
        {
            // A second call while a pick is open is ignored, so only one dialog runs.
            if (Picking)
                return;
            // The warning shows both when dialogs are unsupported and when Open refuses because a
            // panel is already open.
            if (!FileDialog.Supported || !FileDialog.Open(title, Extensions))
            {
                Toast.Show(ToastKind.Warning, "create.toast.no_dialog");
                return;
            }
            Picking = true;
        }

        /// <summary>Called every frame: takes the dialog's answer once it is in.</summary>
        public void Pump()
        {
            if (!Picking)
                return;
            string path;
            var state = FileDialog.Poll(out path);
            // Still waiting: Picking stays true, so the next frame polls again.
            if (state == FileDialog.State.Open)
                return;
            // Every other state ends the pick. A cancel, or a pick with an empty path, ends it
            // quietly with no toast.
            Picking = false;
            if (state == FileDialog.State.Picked && !string.IsNullOrEmpty(path))
            {
                SetReference(path);
                return;
            }
            if (state == FileDialog.State.Failed)
                Toast.Show(ToastKind.Warning, "create.toast.no_dialog");
        }

        public void CancelPick()
        {
            if (!Picking)
                return;
            FileDialog.Cancel();
            // Clearing Picking stops Pump from polling, so an answer that arrives later is left
            // unread in the dialog.
            Picking = false;
        }

        public bool SetReference(string path)
        {
            byte[] bytes;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    Toast.Show(ToastKind.Warning, "create.toast.ref_bad");
                    return false;
                }
                if (info.Length > MaxBytes)
                {
                    Toast.Show(ToastKind.Warning, "create.toast.ref_big");
                    return false;
                }
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                // Any read error, such as a bad path or a denied permission, shows the same
                // warning as a missing file.
                Toast.Show(ToastKind.Warning, "create.toast.ref_bad");
                return false;
            }

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
            var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!loaded.LoadImage(bytes, false))
                {
                    Toast.Show(ToastKind.Warning, "create.toast.ref_bad");
                    return false;
                }
                if (loaded.width > MaxSide || loaded.height > MaxSide)
                {
                    Toast.Show(ToastKind.Warning, "create.toast.ref_big");
                    return false;
                }
                // Every refusal returns before ClearReference, so a bad file leaves the previous
                // reference in place.
                var kept = Shrink(loaded, KeptSide);
                ClearReference();
                Reference = kept;
                ReferenceName = Path.GetFileName(path);
                // The JPEG is encoded from the shrunk copy, so its bytes match the image that is
                // shown.
                ReferenceJpeg = kept.EncodeToJPG(90);
                return true;
            }
            finally
            {
                // The full-size decode is destroyed on every path, refusals included; only the
                // shrunk copy survives.
                UnityEngine.Object.Destroy(loaded);
            }
        }

        public void ClearReference()
        {
            if (Reference != null)
                UnityEngine.Object.Destroy(Reference);
            Reference = null;
            ReferenceName = null;
            ReferenceJpeg = null;
        }

        /// <summary>A copy no larger than <paramref name="side"/> on its longer edge; never enlarged.</summary>
        static Texture2D Shrink(Texture2D source, int side)
        {
            // Example: 3000x2000 with side 1024 gives a scale of about 0.3413, so the copy is
            // 1024x683. An image of 500x300 gets a scale of 1 and keeps its size.
            float scale = Mathf.Min(1f, (float)side / Mathf.Max(source.width, source.height));
            // Max(1, ...) stops a thin strip from collapsing to zero: at 4000x1, the height rounds
            // 0.256 down to 0 and is raised to 1.
            int width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
            var target = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active target is saved here and restored in finally, so the caller's render
            // target is left unchanged.
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                var result = new Texture2D(width, height, TextureFormat.RGB24, false) { name = "CreateReference" };
                result.wrapMode = TextureWrapMode.Clamp;
                // ReadPixels copies from RenderTexture.active, which is why the target is made
                // active first.
                result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                result.Apply(false, false);
                return result;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        public void Dispose()
        {
            // The pick is ended first, so Pump will not go on to load a new reference after the
            // draft is disposed.
            CancelPick();
            ClearReference();
        }
    }
}
