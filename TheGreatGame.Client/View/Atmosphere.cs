/*
 * Drives the sun light, the sky material, trilight ambient, fog and a set of global shader values
 * from one time of day in the range 0..1. Awake finds or creates a directional light, creates the
 * sky material from a Resources shader, sets the cloud globals and builds a global post-processing
 * volume. Each Update takes the time from FixedTime, else from the GameSession day fraction
 * through TimeOfDayFor, else advances its own clock. It then calls Apply and publishes the static
 * Now, Running, SecondsPerDay, Lamps and wind values for other code. TimeOfDayFor and
 * DayFractionFor are inverse piecewise-linear maps that squeeze the clock's night into NightShare
 * of the session day.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TheGreatGame.Client.View
{
    /// <summary>Одно солнце, одно время суток с падением темноты, дымка по горизонту.</summary>
    public sealed class Atmosphere : MonoBehaviour
    {
        /// <summary>
        /// Used only when there is no GameSession: it sets the rate of the free-running clock and
        /// becomes SecondsPerDay.
        /// </summary>
        public float DayLengthSeconds = 600f;
        public float TimeOfDay = 0.36f;

        /// <summary>Время суток показываемого кадра.</summary>
        public static float Now { get; private set; } = 0.36f;

        /// <summary>Секунд на день при текущей скорости: фазы луны и потока считаются от него, чтобы быстрый ход был виден, а не рябил.</summary>
        public static float SecondsPerDay { get; private set; } = 600f;

        private static readonly int SunDir = Shader.PropertyToID("_SunDir");
        private static readonly int SunColor = Shader.PropertyToID("_SunColor");
        private static readonly int SkyZenith = Shader.PropertyToID("_SkyZenith");
        private static readonly int SkyHorizon = Shader.PropertyToID("_SkyHorizon");
        private static readonly int SkyGround = Shader.PropertyToID("_SkyGround");
        private static readonly int Night = Shader.PropertyToID("_Night");
        private static readonly int CloudCover = Shader.PropertyToID("_CloudCover");
        private static readonly int CloudWind = Shader.PropertyToID("_CloudWind");
        private static readonly int Wind = Shader.PropertyToID("_Wind");
        private static readonly int LampsId = Shader.PropertyToID("_Lamps");
        private static readonly int Windows = Shader.PropertyToID("_Windows");

        /// <summary>0..1 — насколько горят фонари: разгораются, когда солнце садится.</summary>
        public static float Lamps { get; private set; }

        private static readonly Vector2 WindDirection = new(0.94f, 0.35f);

        /// <summary>Последняя ненулевая скорость: на паузе длина дня не меняется.</summary>
        private float _pace = 1f;

        /// <summary>
        /// When set, it pins the time of day and makes Running false.
        /// </summary>
        public float? FixedTime;

        private Light _sun;
        private Material _sky;
        private Volume _volume;
        /// <summary>
        /// Night factor from the last Apply call; the free-running clock moves at (1 + 2 × night),
        /// so it runs three times as fast at full night.
        /// </summary>
        private float _night;

        // День идёт от рассвета до сумерек (ночь — до 5 и после 21), а ночь занимает лишь малую долю суток
        // сессии: живая сцена должна почти всё время быть освещённой.
        private const float NightShare = 0.15f;
        private const float Dawn = 5f / 24f;
        private const float Dusk = 21f / 24f;
        /// <summary>
        /// Splits the night share between the hours before dawn (5 of 24) and after dusk (3 of 24):
        /// 0.15 × 0.2083 / 0.3333 = 0.09375 of the session day comes before dawn, leaving 0.05625
        /// for after dusk.
        /// </summary>
        private const float EarlyShare = NightShare * Dawn / (Dawn + 1f - Dusk);

        private void Awake()
        {
            // If there are several directional lights, the last one returned becomes the sun.
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional)
                    _sun = l;
            if (_sun == null)
            {
                _sun = new GameObject("Sun").AddComponent<Light>();
                _sun.type = LightType.Directional;
            }
            _sun.shadows = LightShadows.Soft;
            _sun.shadowStrength = 0.85f;
            RenderSettings.sun = _sun;

            // The sky material is made in code from the shader found at Shaders/Sky in Resources.
            _sky = new Material(Resources.Load<Shader>("Shaders/Sky"));
            RenderSettings.skybox = _sky;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;

            Shader.SetGlobalFloat(CloudCover, 0.42f);
            Shader.SetGlobalVector(CloudWind, new Vector4(0.004f, 0.0015f, 0f, 0f));

            BuildPostProcessing();
        }

        /// <summary>
        /// Тональная кривая ACES, блум, лёгкий контраст и виньетка — одним глобальным объёмом.
        /// </summary>
        private void BuildPostProcessing()
        {
            // The profile exists only in memory, so all the post-processing settings are the ones
            // written here.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();

            var tonemap = profile.Add<Tonemapping>(true);
            tonemap.mode.Override(TonemappingMode.ACES);

            var bloom = profile.Add<Bloom>(true);
            bloom.threshold.Override(1.0f);
            bloom.intensity.Override(0.35f);
            bloom.scatter.Override(0.7f);

            var grade = profile.Add<ColorAdjustments>(true);
            grade.postExposure.Override(0.2f);
            grade.contrast.Override(10f);
            // Saturation 0 leaves colour as it is; only exposure and contrast change.
            grade.saturation.Override(0f);

            var vignette = profile.Add<Vignette>(true);
            vignette.intensity.Override(0.22f);
            vignette.smoothness.Override(0.5f);

            var go = new GameObject("Post-processing");
            go.transform.SetParent(transform, false);
            _volume = go.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.profile = profile;
        }

        /// <summary>Камера: HDR с постобработкой и антиалиасингом — и с текстурой глубины.</summary>
        public static void Prepare(Camera camera)
        {
            // Requires the camera to use URP, because it reads the Universal additional camera
            // data.
            var data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.requiresDepthTexture = true;
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.antialiasingQuality = AntialiasingQuality.High;
            camera.allowHDR = true;
        }

        /// <summary>
        /// Доля суток сессии → время суток. Рассвет в 5, ночь с 21 — и ночь короче, чем на часах:
        /// иначе было бы темно треть суток и сцена выглядела бы как склеп.
        /// </summary>
        public static float TimeOfDayFor(float dayFraction)
        {
            // For example, half the session day (0.5) falls in the daylight segment: 0.2083 + (0.5
            // − 0.09375) / 0.85 × 0.6667 ≈ 0.527, about 12:39, and 0.05 maps to 0.05 / 0.09375 ×
            // 0.2083 ≈ 0.111, about 2:40.
            float f = Mathf.Repeat(dayFraction, 1f);
            if (f < EarlyShare) return f / EarlyShare * Dawn;
            if (f < EarlyShare + (1f - NightShare)) return Dawn + (f - EarlyShare) / (1f - NightShare) * (Dusk - Dawn);
            return Dusk + (f - EarlyShare - (1f - NightShare)) / (NightShare - EarlyShare) * (1f - Dusk);
        }

        /// <summary>
        /// Inverse of TimeOfDayFor. For example, noon (0.5) gives 0.09375 + (0.5 − 0.2083) / 0.6667
        /// × 0.85 ≈ 0.466 of the session day.
        /// </summary>
        public static float DayFractionFor(float timeOfDay)
        {
            float f = Mathf.Repeat(timeOfDay, 1f);
            if (f < Dawn) return f / Dawn * EarlyShare;
            if (f < Dusk) return EarlyShare + (f - Dawn) / (Dusk - Dawn) * (1f - NightShare);
            return EarlyShare + (1f - NightShare) + (f - Dusk) / (1f - Dusk) * (NightShare - EarlyShare);
        }

        /// <summary>
        /// True while the clock advances: FixedTime is not set and the speed is above zero.
        /// </summary>
        public static bool Running { get; private set; }

        private void Update()
        {
            var session = GameSession.Instance;
            if (FixedTime.HasValue)
                TimeOfDay = FixedTime.Value;
            else if (session != null)
                TimeOfDay = TimeOfDayFor(session.DayFraction);
            else
                TimeOfDay = Mathf.Repeat(TimeOfDay + (Time.deltaTime / DayLengthSeconds) * (1f + 2f * _night), 1f);

            Apply(TimeOfDay);

            Now = TimeOfDay;
            // A speed of 0 means paused.
            float speed = session != null ? GameSession.Speeds[session.SpeedIndex] : 1f;
            Running = !FixedTime.HasValue && speed > 0f;
            // Only nonzero speeds are kept, so a pause leaves SecondsPerDay at its last value and
            // avoids dividing by zero.
            if (speed > 0f) _pace = speed;
            // In a session, 0.85 of the session day covers two thirds of the clock, so one clock
            // day at the daytime rate lasts GameSession.SecondsPerDay × 1.275 / pace; at pace 2
            // that is about 0.64 of a session day's seconds.
            SecondsPerDay = session == null
                ? DayLengthSeconds
                : GameSession.SecondsPerDay / _pace * (1f - NightShare) / (Dusk - Dawn);
            {
                // Ветер меняется: то сильнее, то стихает, и без однообразия. Медленный шум поверх
                // синуса; направление — общее с облаками, чтобы листва шла туда же.
                float t = Time.time;
                // The sine swings ±0.3 and the noise term about ±0.2 around 0.8, so the gust
                // strength stays roughly between 0.3 and 1.3.
                float gust = 0.8f + 0.3f * Mathf.Sin(t * 0.11f) + 0.4f * (Mathf.PerlinNoise(t * 0.05f, 3.1f) - 0.5f);
                // XY carries the direction scaled by the gust, and Z carries the raw strength.
                Shader.SetGlobalVector(Wind, new Vector4(WindDirection.x * gust, WindDirection.y * gust, gust, 0f));
            }
        }

        private void Apply(float t)
        {
            // Elevation is −62° at t = 0, 0° at 0.25 and 0.75, and +62° at noon (0.5); the heading
            // turns a full circle per day.
            float sunAngle = Mathf.Sin((t - 0.25f) * Mathf.PI * 2f) * 62f;
            float sunHeading = t * 360f - 90f;

            // day goes from 0 to 1 as the sun climbs from −6° to 12°, rise is 1 below 4° and fades
            // out by 30°, and night is 1 below −12° and 0 above −2°.
            float day = Mathf.InverseLerp(-6f, 12f, sunAngle);
            float rise = 1f - Mathf.InverseLerp(4f, 30f, sunAngle);
            float night = 1f - Mathf.InverseLerp(-12f, -2f, sunAngle);
            _night = night;
            // Фонари разгораются, пока солнце опускается от 7° до −3°.
            Lamps = 1f - Mathf.InverseLerp(-3f, 7f, sunAngle);
            // Окна к глубокой ночи гаснут: после ужина свет горит лишь кое-где.
            float supper = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.92f, 1.04f, t < 0.5f ? t + 1f : t));
            Shader.SetGlobalFloat(LampsId, Lamps);
            Shader.SetGlobalFloat(Windows, Lamps * Mathf.Lerp(0.8f, 0.3f, supper));

            Color whiteLight = new(1f, 0.95f, 0.86f);
            Color warmLight = new(1f, 0.62f, 0.34f);
            Color moonLight = new(0.6f, 0.7f, 1f);

            Color sunColor = Color.Lerp(whiteLight, warmLight, rise);
            float sunIntensity = Mathf.Lerp(0.18f, 1.35f, day);
            Color skyZenith = Color.Lerp(new Color(0.04f, 0.07f, 0.16f),
                Color.Lerp(new Color(0.24f, 0.46f, 0.82f), new Color(0.28f, 0.36f, 0.62f), rise * 0.6f), day);
            // Дымка у горизонта к ночи темнеет, на восходе и закате теплеет.
            Color skyHorizon = Color.Lerp(new Color(0.1f, 0.13f, 0.22f),
                Color.Lerp(new Color(0.7f, 0.82f, 0.93f), new Color(1f, 0.58f, 0.32f), rise * 0.8f), day);
            Color skyGround = Color.Lerp(new Color(0.05f, 0.06f, 0.08f), new Color(0.3f, 0.27f, 0.22f), day);

            // When night is above 0.5 the light becomes the moon: it is turned 180° in heading,
            // held at least 25° high and set to a fixed 0.42 intensity. In the day it stays at
            // least 2° high, so shadows never lie flat.
            float elevation = night > 0.5f ? Mathf.Max(25f, -sunAngle) : Mathf.Max(sunAngle, 2f);
            _sun.transform.rotation = Quaternion.Euler(elevation, night > 0.5f ? sunHeading + 180f : sunHeading, 0f);
            _sun.color = Color.Lerp(sunColor, moonLight, night);
            _sun.intensity = night > 0.5f ? 0.42f : sunIntensity;

            var toSun = -_sun.transform.forward;
            // At night the vector is negated, so it points below the horizon and away from the
            // moonlight.
            Shader.SetGlobalVector(SunDir, night > 0.5f ? -toSun : toSun);
            Shader.SetGlobalColor(SunColor, sunColor * Mathf.Lerp(0.2f, 1f, day));
            Shader.SetGlobalColor(SkyZenith, skyZenith);
            Shader.SetGlobalColor(SkyHorizon, skyHorizon);
            Shader.SetGlobalColor(SkyGround, skyGround);
            Shader.SetGlobalFloat(Night, night);

            // Ambient and fog come from the same sky colours, so the lit scene and the sky fade
            // together.
            RenderSettings.ambientSkyColor = skyZenith * 1.3f + new Color(0.06f, 0.06f, 0.07f);
            RenderSettings.ambientEquatorColor = skyHorizon * 0.85f;
            RenderSettings.ambientGroundColor = skyGround * 0.8f;
            RenderSettings.fogColor = skyHorizon * 0.95f;
            RenderSettings.fogStartDistance = 900f;
            RenderSettings.fogEndDistance = 5200f;
        }
    }
}
