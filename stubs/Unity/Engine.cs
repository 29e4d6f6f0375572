// Host side of the Unity stand-ins: the only way tests and the example drive the engine (frame
// steps, scene loads, input). Not part of Unity's API.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace BoplModKit.Stubs
{
    public static class Engine
    {
        private static float pendingScroll;
        private static bool pendingC;

        /// <summary>Texts drawn with GUI.Box in the last frame's OnGUI pass.</summary>
        public static List<string> GuiBoxes { get { return GUI.boxes; } }

        /// <summary>
        /// One frame: Time advances; then pending Starts, Updates, LateUpdates and OnGUI run for
        /// live, awake, enabled MonoBehaviours on objects active in the hierarchy; then objects
        /// passed to Destroy are destroyed and one-frame input is reset.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;

            if (Mouse.current != null) Mouse.current.scroll.value = new Vector2(0f, pendingScroll);
            if (Keyboard.current != null) Keyboard.current.cKey.wasPressedThisFrame = pendingC;
            pendingScroll = 0f;
            pendingC = false;

            List<MonoBehaviour> behaviours = EngineRuntime.SnapshotBehaviours();
            foreach (MonoBehaviour m in behaviours)
            {
                if (m.started || !EngineRuntime.Runs(m)) continue;
                m.started = true;
                EngineRuntime.Send(m, "Start");
            }
            SendToStarted(behaviours, "Update");
            SendToStarted(behaviours, "LateUpdate");
            GUI.boxes.Clear();
            SendToStarted(behaviours, "OnGUI");

            EngineRuntime.FlushDestroys();

            if (Mouse.current != null) Mouse.current.scroll.value = Vector2.zero;
            if (Keyboard.current != null) Keyboard.current.cKey.wasPressedThisFrame = false;
        }

        private static void SendToStarted(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour m in behaviours)
            {
                if (m.started && EngineRuntime.Runs(m)) EngineRuntime.Send(m, message);
            }
        }

        /// <summary>
        /// Destroys every root object not kept by DontDestroyOnLoad (with OnDestroy), then makes
        /// this the active scene.
        /// </summary>
        public static void LoadScene(int buildIndex, string name)
        {
            foreach (GameObject go in EngineRuntime.gameObjects.ToArray())
            {
                if (!go.isDestroyed && (object)go.transform.parent == null && !go.dontDestroyOnLoad)
                {
                    Object.DestroyImmediate(go);
                }
            }
            SceneManager.active = new Scene(buildIndex, name);
        }

        /// <summary>Makes Mouse.current and Keyboard.current non-null.</summary>
        public static void AddInputDevices()
        {
            if (Mouse.current == null) Mouse.current = new Mouse();
            if (Keyboard.current == null) Keyboard.current = new Keyboard();
        }

        /// <summary>Mouse.current.scroll reads (0, y) during the next Frame only.</summary>
        public static void ScrollThisFrame(float y)
        {
            pendingScroll = y;
        }

        /// <summary>Keyboard.current.cKey.wasPressedThisFrame is true during the next Frame only.</summary>
        public static void PressCThisFrame()
        {
            pendingC = true;
        }
    }
}
