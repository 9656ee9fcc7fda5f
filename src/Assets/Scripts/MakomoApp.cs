/*
 * Runs a desktop mascot: a self-starting MonoBehaviour loads saved settings, builds a sprite from
 * a bundled or user-chosen PNG, and hands that texture to a WindowsDesktopWindow sized to match.
 * Each frame, mouse input drags the window, scales it with the wheel or opens a settings menu,
 * while Animate bobs and tilts the sprite transform. Clicks count only over pixels that are not
 * nearly transparent. Settings live in MakomoSettings, which reads and writes PlayerPrefs and is
 * saved after each drag, scale or image change and on quit.
 */
using System;
using System.IO;
using UnityEngine;

namespace MakomoDesktop
{
    public sealed class MakomoApp : MonoBehaviour
    {
        /// <summary>
        /// Window width in pixels at scale 1; the height follows the sprite's aspect ratio.
        /// </summary>
        private const int BaseWindowWidth = 360;
        /// <summary>
        /// Scale bounds used by the wheel and by CreateCharacter; menu commands set 0.50 to 1.50
        /// directly.
        /// </summary>
        private const float MinScale = 0.45f;
        private const float MaxScale = 1.50f;

        private WindowsDesktopWindow _window;
        private MakomoSettings _settings;
        private SpriteRenderer _character;
        private Sprite _sampleSprite;
        private Sprite _customSprite;
        private Texture2D _customTexture;
        private Vector3 _baseLocalPosition;
        private Vector2 _dragStartMouse;
        private Vector2 _dragStartWindow;
        private bool _dragging;
        /// <summary>
        /// Click reaction strength: set to 1 on a press and decayed toward 0 by Animate.
        /// </summary>
        private float _reaction;

        /// <summary>
        /// Runs after the first scene loads and adds the app only if no MakomoApp exists yet, so a
        /// scene that already holds one is not doubled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void StartApp()
        {
            if (FindObjectOfType<MakomoApp>() != null)
            {
                return;
            }

            var owner = new GameObject("Makomo Desktop");
            owner.AddComponent<MakomoApp>();
        }

        private void Awake()
        {
            // Keeps updating while unfocused and caps the loop at 30 frames per second.
            Application.runInBackground = true;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 30;

            var camera = Camera.main;
            if (camera == null)
            {
                var owner = new GameObject("Main Camera");
                camera = owner.AddComponent<Camera>();
                owner.tag = "MainCamera";
            }

            camera.orthographic = true;
            camera.orthographicSize = 2f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // Clear colour has alpha 0 so the background is transparent.
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.transform.position = new Vector3(0f, 0f, -10f);

            // Order matters: settings must exist before CreateCharacter clamps their scale, and
            // the window before LoadExternalImage reads through it. Passing persist false keeps
            // the saved path and sample flag as they are.
            _settings = MakomoSettings.Load();
            _window = new WindowsDesktopWindow();
            CreateCharacter();
            if (!string.IsNullOrWhiteSpace(_settings.imagePath))
            {
                LoadExternalImage(_settings.imagePath, false);
            }
            ApplySelectedImage();
            // A stored position of exactly (0, 0) is treated as never saved, so the window keeps
            // its default place.
            if (_settings.x != 0f || _settings.y != 0f)
            {
                _window.SetPosition(new Vector2(_settings.x, _settings.y));
            }
        }

        /// <summary>
        /// Builds the renderer from Resources/Character; if that texture is missing it returns with
        /// _character null, and Update then does nothing.
        /// </summary>
        private void CreateCharacter()
        {
            var texture = Resources.Load<Texture2D>("Character");
            if (texture == null)
            {
                Debug.LogError("Resources/Character.png が見つかりません。");
                return;
            }

            _sampleSprite = CreateSprite(texture);
            var owner = new GameObject("Character");
            _character = owner.AddComponent<SpriteRenderer>();
            _character.sprite = _sampleSprite;
            _settings.scale = Mathf.Clamp(_settings.scale, MinScale, MaxScale);
            _character.transform.localScale = Vector3.one;
            // Base position that Animate offsets from each frame.
            _baseLocalPosition = _character.transform.localPosition;
        }

        private void Update()
        {
            if (_character == null)
            {
                return;
            }

            HandleInput();
            Animate();
        }

        private void HandleInput()
        {
            if (Input.GetMouseButtonDown(0))
            {
                if (!IsPointerOverOpaquePixel())
                {
                    return;
                }

                _dragging = true;
                _window.TryGetCursorPosition(out _dragStartMouse);
                _dragStartWindow = _window.GetPosition();
                _reaction = 1f;
            }

            // Moves the window by the cursor's offset since the press: start (100, 200), cursor
            // moved from (500, 500) to (530, 480), new position (130, 180).
            if (_dragging && Input.GetMouseButton(0) && _window.TryGetCursorPosition(out var current))
            {
                _window.SetPosition(_dragStartWindow + current - _dragStartMouse);
            }

            // Settings are saved once on release, not on every drag frame.
            if (_dragging && Input.GetMouseButtonUp(0))
            {
                _dragging = false;
                SaveSettings();
            }

            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f)
            {
                // Each wheel notch adds or removes 0.06 of scale, clamped to 0.45 to 1.50.
                _settings.scale = Mathf.Clamp(_settings.scale + wheel * 0.06f, MinScale, MaxScale);
                ResizeWindowToCharacter();
                SaveSettings();
            }

            // Right-click only opens the menu over an opaque pixel; F1 opens it anywhere.
            if ((Input.GetMouseButtonDown(1) && IsPointerOverOpaquePixel()) || Input.GetKeyDown(KeyCode.F1))
            {
                HandleSettingsMenu();
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Application.Quit();
            }
        }

        /// <summary>
        /// Uses unscaled time, so a changed timeScale does not affect it. The reaction falls at 2.8
        /// per second, about 0.36 s from 1 to 0. Its bump sin((1 - r)π)·r·0.2 is zero at r = 1 and
        /// r = 0, and at r = 0.5 gives sin(π/2)·0.5·0.2 = 0.1 units of lift. The tilt adds −5° at
        /// full reaction on top of a ±1.1° sway.
        /// </summary>
        private void Animate()
        {
            _reaction = Mathf.MoveTowards(_reaction, 0f, Time.unscaledDeltaTime * 2.8f);
            float breath = Mathf.Sin(Time.unscaledTime * 1.8f) * 0.055f;
            float sway = Mathf.Sin(Time.unscaledTime * 1.15f) * 1.1f;
            float react = Mathf.Sin((1f - _reaction) * Mathf.PI) * _reaction * 0.20f;

            _character.transform.localPosition = _baseLocalPosition + Vector3.up * (breath + react);
            _character.transform.localRotation = Quaternion.Euler(0f, 0f, sway - _reaction * 5f);
        }

        /// <summary>
        /// Copies the window's current position into the settings before writing them all.
        /// </summary>
        private void SaveSettings()
        {
            var pos = _window.GetPosition();
            _settings.x = pos.x;
            _settings.y = pos.y;
            _settings.Save();
        }

        private void OnApplicationQuit()
        {
            SaveSettings();
        }

        private void OnDestroy()
        {
            // The custom texture is the only texture this class replaces and destroys; the sample
            // comes from Resources.
            _window?.Dispose();
            if (_customTexture != null)
            {
                Destroy(_customTexture);
            }
        }

        /// <summary>
        /// Pixels per unit is width / 9, so every sprite is 9 units wide whatever its size in
        /// pixels, with its pivot at the centre.
        /// </summary>
        private static Sprite CreateSprite(Texture2D texture)
        {
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                texture.width / 9f);
        }

        /// <summary>
        /// A missing file or a null texture leaves the current image in place, and any exception is
        /// only logged. With persist true, the path is stored and the sample is turned off so the
        /// new image shows and is restored next launch.
        /// </summary>
        private void LoadExternalImage(string path, bool persist)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                var texture = _window.LoadPngTexture(path);
                if (texture == null)
                {
                    return;
                }

                // Destroys the previous custom texture before it is replaced.
                if (_customTexture != null)
                {
                    Destroy(_customTexture);
                }

                _customTexture = texture;
                _customSprite = CreateSprite(texture);
                if (persist)
                {
                    _settings.imagePath = path;
                    _settings.showSample = false;
                    SaveSettings();
                }
                ApplySelectedImage();
            }
            catch (Exception error)
            {
                Debug.LogWarning("画像を読み込めませんでした: " + error.Message);
            }
        }

        private void ApplySelectedImage()
        {
            if (_character == null)
            {
                return;
            }

            // Uses the sample when it is selected or no custom image has loaded. The renderer is
            // then disabled, and the sprite's texture is passed to the window by
            // ResizeWindowToCharacter.
            _character.sprite = _settings.showSample || _customSprite == null ? _sampleSprite : _customSprite;
            _character.enabled = false;
            ResizeWindowToCharacter();
        }

        /// <summary>
        /// Menu results: 1 picks a PNG, 2 toggles the sample, 50 to 150 sets scale in percent, 9
        /// quits; any other value does nothing.
        /// </summary>
        private void HandleSettingsMenu()
        {
            int scalePercent = Mathf.RoundToInt(_settings.scale * 100f);
            int command = _window.ShowSettingsMenu(_settings.showSample, scalePercent);
            if (command == 1)
            {
                string path = _window.OpenPngDialog();
                if (!string.IsNullOrEmpty(path))
                {
                    LoadExternalImage(path, true);
                }
            }
            else if (command == 2)
            {
                _settings.showSample = !_settings.showSample;
                ApplySelectedImage();
                SaveSettings();
            }
            else if (command >= 50 && command <= 150)
            {
                _settings.scale = command / 100f;
                ResizeWindowToCharacter();
                SaveSettings();
            }
            else if (command == 9)
            {
                Application.Quit();
            }
        }

        /// <summary>
        /// Width is 360 × scale and height keeps the sprite's aspect. For a 900×1200 texture at
        /// scale 1, the bounds are 9×12 units, so the window is 360×480 and orthographicSize is 12
        /// × 0.52 = 6.24. Width is clamped to 160–720 and height to 80–720 after that, so extreme
        /// aspects lose their exact ratio.
        /// </summary>
        private void ResizeWindowToCharacter()
        {
            if (_character == null || _character.sprite == null || _window == null)
            {
                return;
            }

            var unitSize = _character.sprite.bounds.size;
            // A zero-size sprite would divide by zero in the height calculation.
            if (unitSize.x <= 0f || unitSize.y <= 0f)
            {
                return;
            }

            int width = Mathf.RoundToInt(BaseWindowWidth * _settings.scale);
            int height = Mathf.RoundToInt(width * unitSize.y / unitSize.x);
            width = Mathf.Clamp(width, 160, 720);
            height = Mathf.Clamp(height, 80, 720);

            var camera = Camera.main;
            if (camera != null)
            {
                camera.orthographicSize = unitSize.y * 0.52f;
            }

            _window.SetSize(width, height);
            _window.PresentTexture(_character.sprite.texture, width, height);
        }

        /// <summary>
        /// Projects the mouse into the sprite's local space and maps it to a texel, so rotation and
        /// bob from Animate are taken into account. Any point outside the sprite bounds is a miss.
        /// </summary>
        private bool IsPointerOverOpaquePixel()
        {
            if (_character == null || _character.sprite == null)
            {
                return false;
            }

            var camera = Camera.main;
            if (camera == null)
            {
                return false;
            }

            var mouse = Input.mousePosition;
            var world = camera.ScreenToWorldPoint(new Vector3(mouse.x, mouse.y, -camera.transform.position.z));
            var local = _character.transform.InverseTransformPoint(world);
            var bounds = _character.sprite.bounds;
            if (!bounds.Contains(new Vector3(local.x, local.y, bounds.center.z)))
            {
                return false;
            }

            var rect = _character.sprite.rect;
            // Ratios from 0 to 1 across the bounds pick the texel within the sprite rect, clamped
            // to the texture.
            float xRatio = Mathf.InverseLerp(bounds.min.x, bounds.max.x, local.x);
            float yRatio = Mathf.InverseLerp(bounds.min.y, bounds.max.y, local.y);
            int x = Mathf.Clamp(Mathf.FloorToInt(rect.x + xRatio * rect.width), 0, _character.sprite.texture.width - 1);
            int y = Mathf.Clamp(Mathf.FloorToInt(rect.y + yRatio * rect.height), 0, _character.sprite.texture.height - 1);

            try
            {
                // Alpha of at least 0.10 counts as a hit.
                return _character.sprite.texture.GetPixel(x, y).a >= 0.10f;
            }
            catch (UnityException)
            {
                // If the pixel cannot be read, the whole sprite area counts as clickable.
                return true;
            }
        }
    }

    /// <summary>
    /// Plain fields stored under fixed PlayerPrefs keys. showSample is kept as an int, 1 or 0, and
    /// defaults to true when no value is stored.
    /// </summary>
    public sealed class MakomoSettings
    {
        public float x;
        public float y;
        public float scale = 1f;
        public string imagePath = string.Empty;
        public bool showSample = true;

        public static MakomoSettings Load()
        {
            return new MakomoSettings
            {
                x = PlayerPrefs.GetFloat("window.x", 0f),
                y = PlayerPrefs.GetFloat("window.y", 0f),
                scale = PlayerPrefs.GetFloat("character.scale", 1f),
                imagePath = PlayerPrefs.GetString("character.imagePath", string.Empty),
                showSample = PlayerPrefs.GetInt("character.showSample", 1) != 0
            };
        }

        public void Save()
        {
            PlayerPrefs.SetFloat("window.x", x);
            PlayerPrefs.SetFloat("window.y", y);
            PlayerPrefs.SetFloat("character.scale", scale);
            // A null path is stored as an empty string, which Awake treats as no custom image.
            PlayerPrefs.SetString("character.imagePath", imagePath ?? string.Empty);
            PlayerPrefs.SetInt("character.showSample", showSample ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

}
