// Stand-in-only entry points of the engine stand-in: host/, tests and the game stand-in drive the engine here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandIn
    {
        // Runs one frame: advances Time by deltaTime (scaled by Time.timeScale for Time.deltaTime/time),
        // applies the input queued for it, runs a scene load asked for since the last frame
        // (SceneManager.LoadScene), then Start, FixedUpdate (per Time.fixedDeltaTime of scaled time), Update, Invokes,
        // coroutines, LateUpdate, OnGUI, end-of-frame coroutines and the deferred Destroys.
        // Does nothing after Quit().
        public static void Step(float deltaTime)
        {
            Loop.Step(deltaTime);
        }

        // Runs frames of length `frame` until `seconds` of unscaled time have passed (at least one frame).
        public static void Run(float seconds, float frame = 1f / 30f)
        {
            float done = 0f;
            do
            {
                float dt = Math.Min(frame, Math.Max(seconds - done, 1e-4f));
                Loop.Step(dt);
                done += dt;
            }
            while (done < seconds - 1e-5f && !Loop.Stopped);
        }

        // Runs frames of length `frame` until `condition` is true or `maxSeconds` have passed; returns the condition.
        public static bool RunUntil(Func<bool> condition, float maxSeconds, float frame = 1f / 30f)
        {
            float done = 0f;
            while (!condition())
            {
                if (done >= maxSeconds || Loop.Stopped)
                {
                    return false;
                }
                Loop.Step(frame);
                done += frame;
            }
            return true;
        }

        // Sends OnApplicationQuit to every behaviour, raises Application.quitting, then stops the frame loop.
        public static void Quit()
        {
            Loop.Quit();
        }

        // True once Quit() ran (also after Application.Quit()).
        public static bool IsQuit
        {
            get { return Loop.Stopped; }
        }

        // The key is down in the coming frame (GetKeyDown and GetKey true in it).
        public static void PressKey(KeyCode key)
        {
            Input.QueuePress(key);
        }

        // The mouse button (0 left, 1 right, 2 middle) is pressed in the coming frame.
        public static void PressMouse(int button)
        {
            PressKey(KeyCode.Mouse0 + button);
        }

        // Queues a click on an IMGUI button: the index-th button of the last frame whose text is `label`
        // (exact, else case-insensitive, else containing it). That GUI.Button/GUILayout.Button returns
        // true in the next frame's OnGUI. Returns false if no button of the last frame matched (then
        // the index-th button drawn with exactly `label` next frame is clicked).
        public static bool Click(string label, int index = 0)
        {
            return GUI.QueueClick(label, index);
        }

        // Text the next GUI.TextField/GUILayout.TextField drawn returns, once (queued in order).
        public static void Type(string text)
        {
            GUI.QueueType(text);
        }

        // Every IMGUI label, button, box and text field text drawn in the last frame, in order.
        public static IReadOnlyList<string> DrawnTexts
        {
            get { return GUI.Drawn; }
        }

        // The IMGUI button texts drawn in the last frame.
        public static IReadOnlyList<string> DrawnButtons
        {
            get { return GUI.DrawnButtons; }
        }

        // Sets Application.persistentDataPath (the folder is created).
        public static void SetPersistentDataPath(string path)
        {
            System.IO.Directory.CreateDirectory(path);
            Application.persistentDataPath = path;
        }

        // Receives every Debug.Log* line (type, text). The default writes "[Type] text" to the console.
        public static Action<LogType, string> LogHandler = (type, text) => Console.WriteLine("[" + type + "] " + text);

        // Shown to a player: active and enabled, no parent Canvas disabled, no parent CanvasGroup at alpha 0
        // (and, when `clickable`, none with interactable off).
        public static bool IsShown(Behaviour ui, bool clickable = false)
        {
            if (ui == null || !ui.isActiveAndEnabled || !ui.gameObject.Live)
            {
                return false;
            }
            for (Transform t = ui.transform; t != null; t = t.parent)
            {
                foreach (Component c in t.gameObject.ComponentList)
                {
                    if (c is Canvas canvas && !canvas.enabled)
                    {
                        return false;
                    }
                    if (c is CanvasGroup group && group.enabled && (group.alpha <= 0f || (clickable && !group.interactable)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // Shown, interactable UnityEngine.UI Buttons with the label of their first Text/TextMeshProUGUI child.
        public static List<KeyValuePair<string, UI.Button>> FindButtons()
        {
            var result = new List<KeyValuePair<string, UI.Button>>();
            foreach (UI.Button b in Object.FindObjectsOfType<UI.Button>())
            {
                if (b.interactable && IsShown(b, true))
                {
                    result.Add(new KeyValuePair<string, UI.Button>(ButtonLabel(b), b));
                }
            }
            return result;
        }

        // The text shown on a UI Button (its first active Text, TextMeshProUGUI or TextMeshPro child), or "".
        public static string ButtonLabel(UI.Button button)
        {
            foreach (Component c in button.GetComponentsInChildren<Component>())
            {
                if (c is UI.Text t)
                {
                    return t.text ?? "";
                }
                if (c is TMPro.TMP_Text tmp)
                {
                    return tmp.text ?? "";
                }
            }
            return "";
        }

        // Invokes onClick of a shown UI Button (see FindButtons) labelled `label` (exact, else
        // case-insensitive, else contained); returns false if there is none.
        public static bool ClickButton(string label)
        {
            var buttons = FindButtons();
            var match = buttons.FirstOrDefault(p => p.Key == label);
            if (match.Value == null)
            {
                match = buttons.FirstOrDefault(p => string.Equals(p.Key, label, StringComparison.OrdinalIgnoreCase));
            }
            if (match.Value == null)
            {
                match = buttons.FirstOrDefault(p => p.Key.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (match.Value == null)
            {
                return false;
            }
            match.Value.onClick.Invoke();
            return true;
        }

        // Texts of every shown (see IsShown) UI Text, TextMeshProUGUI and TextMeshPro, non-empty, in
        // creation order of their objects.
        public static List<string> FindUiTexts()
        {
            var result = new List<string>();
            foreach (Component c in Object.FindObjectsOfType<Component>())
            {
                string text = c is UI.Text t && IsShown(t) ? t.text
                    : c is TMPro.TMP_Text tmp && IsShown(tmp) ? tmp.text : null;
                if (!string.IsNullOrEmpty(text))
                {
                    result.Add(text);
                }
            }
            return result;
        }

        // Makes `go` (and its children) an asset like a prefab: outside every scene, never woken or
        // updated, not found by FindObjectsOfType (found by Resources.FindObjectsOfTypeAll), untouched by
        // scene loads. Instantiate(go) gives a live copy in the active scene.
        public static void MakeAsset(GameObject go)
        {
            var before = Loop.CaptureActive(go);
            go.transform.SetParent(null, true);
            go.IsAsset = true;
            go.SceneRef = null;
            Loop.ApplyActivation(before);
        }

        // Creates an empty prefab-like asset GameObject (see MakeAsset).
        public static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            MakeAsset(go);
            return go;
        }

        // Adds a persistent listener (as set up in a scene file): `ev` calls the method named `methodName`
        // on `target` when invoked; GetPersistentMethodName/GetPersistentTarget report it.
        public static void AddPersistentListener(Events.UnityEventBase ev, Object target, string methodName)
        {
            ev.AddPersistent(target, methodName);
        }

        // Adds a scene to the build list (index = order of adding) so SceneManager.LoadScene finds it by
        // name or index. The first one added also names the scene that is active before any load.
        public static void AddScene(string name)
        {
            SceneManager.AddBuildScene(name);
        }
    }
}
