/*
 * Pure helpers that Mapper uses for battery rounding, terminal keyword binding, sale-array growth
 * and catalog appending, plus MapperSnapshot. MapperSnapshot renders a one-frame still from a
 * private copy of the ship map camera, placed above the holder, into a render texture shown only
 * on that device's screen. Mapper attaches the component in MapDevice.Start and calls Capture on
 * each use; the snapshot keeps showing the last frame until the next capture.
 */
using System;
using System.Collections.Generic;
namespace TheFinalQuota
{
    public static class MapperPolicy
    {
        /// <summary>
        /// Assigned to the item's batteryUsage in EnsureCatalog.
        /// </summary>
        public const float ScanBatteryUsage = 0.0001f;

        /// <summary>
        /// True only for the owner while holding the item with a report below 100; a report of 100
        /// lets the RPC's value stand.
        /// </summary>
        public static bool PreservePreciseBattery(bool owner, bool held,
            int reportedPercent) =>
            owner && held && reportedPercent < 100;

        /// <summary>
        /// Keeps the order of the other keywords; the first case-insensitive "mapper" entry becomes
        /// the given object and later ones are dropped, e.g. [buy, MAPPER, info, mapper] becomes
        /// [buy, mapper object, info]; with no match the object is appended.
        /// </summary>
        public static T[] BindMapperKeyword<T>(
            IEnumerable<T> keywords,
            T mapper,
            Func<T, string> word)
        {
            var result = new List<T>();
            var added = false;
            foreach (var keyword in keywords)
            {
                if (string.Equals(word(keyword), "mapper", StringComparison.OrdinalIgnoreCase))
                {
                    if (!added) { result.Add(mapper); added = true; }
                }
                else result.Add(keyword);
            }
            if (!added) result.Add(mapper);
            return result.ToArray();
        }

        /// <summary>
        /// The small epsilon keeps float error from losing a percent: 0.29f times 100 is
        /// 28.99999..., plus 0.0001 floors to 29; results are clamped, so -0.2 gives 0 and 1.5
        /// gives 100.
        /// </summary>
        public static int BatteryPercent(float charge) =>
            Math.Max(0, Math.Min(100, (int)Math.Floor(charge * 100d + .0001)));
        /// <summary>
        /// Clamps before dividing, so 150 gives 1 and -5 gives 0.
        /// </summary>
        public static float BatteryCharge(int percent) =>
            Math.Max(0, Math.Min(100, percent)) / 100f;

        /// <summary>
        /// New array is one longer than the larger of the item count and the old length, filled
        /// with 100; entries at or past oldItemCount shift up one to free that slot, e.g. [80, 90,
        /// 70] with 2 becomes [80, 90, 100, 70]; null input yields all 100s.
        /// </summary>
        public static int[] InsertItemSale(int[] sales, int oldItemCount)
        {
            var result = new int[Math.Max(oldItemCount, sales?.Length ?? 0) + 1];
            for (var i = 0; i < result.Length; i++) result[i] = 100;
            if (sales != null)
                for (var i = 0; i < sales.Length; i++)
                    result[i < oldItemCount ? i : i + 1] = sales[i];
            return result;
        }

        /// <summary>
        /// Returns the existing index when already present, otherwise appends and returns the new
        /// last index.
        /// </summary>
        public static int EnsureAppended<T>(IList<T> items, T mapper)
        {
            var index = items.IndexOf(mapper);
            if (index >= 0) return index;
            items.Add(mapper);
            return items.Count - 1;
        }
    }
    public sealed class MapperSnapshot : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// One shared wait object serves every capture coroutine.
        /// </summary>
        private static readonly UnityEngine.WaitForEndOfFrame endOfFrame = new();
        private MapDevice device;
        private UnityEngine.Camera camera;
        private UnityEngine.RenderTexture image;
        private UnityEngine.Material screen;
        private UnityEngine.Coroutine capture;
        private UnityEngine.Light mapLight;
        private ManualCameraRenderer shipMap;
        /// <summary>
        /// If the ship map camera is not available yet, Prepare fails quietly and Capture retries
        /// it later.
        /// </summary>
        public void Initialize(MapDevice source) { device = source; Prepare(); }
        /// <summary>
        /// Returns true once the private camera exists; otherwise builds it from the ship map
        /// camera, with copied HD camera data anchored to the copy, cloned child Volumes, a 256x256
        /// texture target, a private screen material and a disabled light. It returns false while
        /// no map camera exists.
        /// </summary>
        private bool Prepare()
        {
            if (camera) return true;
            shipMap = StartOfRound.Instance?.mapScreen;
            var official = shipMap?.mapCamera;
            if (!official) return false;
            var copy = new UnityEngine.GameObject("TFQ Mapper local snapshot camera");
            camera = copy.AddComponent<UnityEngine.Camera>();
            camera.enabled = false;
            camera.CopyFrom(official);
            // Kept disabled so it renders only inside RenderStill.
            camera.enabled = false;
            copy.transform.rotation = official.transform.rotation;
            var sourceCamera = official.GetComponent<
                UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            if (sourceCamera)
            {
                var copiedCamera = copy.AddComponent<
                    UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
                sourceCamera.CopyTo(copiedCamera);
                copiedCamera.volumeAnchorOverride = copy.transform;
            }
            foreach (var source in official.GetComponentsInChildren<
                UnityEngine.Rendering.Volume>(true))
            {
                var local = UnityEngine.Object.Instantiate(
                    source.gameObject, copy.transform);
                local.name = "TFQ Mapper " + source.name;
                local.transform.localPosition = source.transform.localPosition;
                local.transform.localRotation = source.transform.localRotation;
                local.transform.localScale = source.transform.localScale;
            }
            image = new UnityEngine.RenderTexture(256, 256, 24, UnityEngine.RenderTextureFormat.ARGB32) { name = "TFQ Mapper still image" };
            image.Create();
            var previous = UnityEngine.RenderTexture.active;
            UnityEngine.RenderTexture.active = image;
            // Clears the new texture to black so the screen is blank until the first capture.
            UnityEngine.GL.Clear(true, true, UnityEngine.Color.black);
            UnityEngine.RenderTexture.active = previous;
            camera.targetTexture = image;
            foreach (var renderer in device.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // The array is a copy, so it must be assigned back for the swap to take effect.
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                    if (materials[i] && materials[i].name == "MapScreen")
                    {
                        screen = new UnityEngine.Material(materials[i]) { name = "TFQ Mapper private screen" };
                        screen.SetTexture("_MainTex", image);
                        screen.SetTexture("_UnlitColorMap", image);
                        if (screen.HasProperty("_BaseColorMap")) screen.SetTexture("_BaseColorMap", image);
                        materials[i] = screen;
                        renderer.sharedMaterials = materials;
                        break;
                    }
                // Only the first MapScreen material found on the device is replaced.
                if (screen) break;
            }
            var sourceLight = official.GetComponentInChildren<UnityEngine.Light>(true);
            if (sourceLight)
            {
                mapLight = UnityEngine.Object.Instantiate(sourceLight, copy.transform);
                mapLight.transform.localPosition = sourceLight.transform.localPosition;
                mapLight.transform.localRotation = sourceLight.transform.localRotation;
                mapLight.enabled = false;
            }
            return true;
        }
        /// <summary>
        /// Does nothing without a holder or a map camera; a capture already running is stopped and
        /// restarted.
        /// </summary>
        public void Capture()
        {
            if (!device || !device.playerHeldBy || !Prepare()) return;
            if (capture != null) StopCoroutine(capture);
            capture = StartCoroutine(RenderStill());
        }
        /// <summary>
        /// Places the camera 3.636 units above the holder and takes the ship map's clip planes; in
        /// the hangar ship room the near plane is -0.96, and outdoors both planes widen by 18.
        /// Camera and light are enabled for one frame and switched off at end of frame, leaving the
        /// texture frozen.
        /// </summary>
        private System.Collections.IEnumerator RenderStill()
        {
            var player = device.playerHeldBy;
            camera.transform.position = player.transform.position +
                UnityEngine.Vector3.up * 3.636f;
            var nearPlane = shipMap.cameraNearPlane;
            var farPlane = shipMap.cameraFarPlane;
            if (player.isInHangarShipRoom)
                nearPlane = -0.96f;
            else if (!player.isInsideFactory)
            {
                nearPlane -= 18f;
                farPlane += 18f;
            }
            camera.nearClipPlane = nearPlane;
            camera.farClipPlane = farPlane;
            if (mapLight) mapLight.enabled = true;
            camera.enabled = true;
            yield return endOfFrame;
            camera.enabled = false;
            if (mapLight) mapLight.enabled = false;
            capture = null;
        }

        /// <summary>
        /// Stops a running capture and switches the camera and light off so nothing keeps rendering
        /// while disabled.
        /// </summary>
        private void OnDisable()
        {
            if (capture != null) { StopCoroutine(capture); capture = null; }
            if (camera) camera.enabled = false;
            if (mapLight) mapLight.enabled = false;
        }

        private void OnDestroy()
        {
            OnDisable();
            // Destroying the copy's GameObject also removes the cloned volumes and light parented
            // to it.
            if (camera) UnityEngine.Object.Destroy(camera.gameObject);
            if (image) { image.Release(); UnityEngine.Object.Destroy(image); }
            if (screen) UnityEngine.Object.Destroy(screen);
        }
    }
}
