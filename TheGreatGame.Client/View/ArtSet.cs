/*
 * A ScriptableObject that holds the city's art: per-epoch styles, homes by wealth, town-centre
 * pieces, building sites, nature, ground textures, people and their animation clips. The asset is
 * loaded from Resources once, on the first read of Current. StyleFor picks the epoch style, Or
 * lets an epoch array replace the shared one only when it has entries, and Pick chooses one entry
 * by seed. Both Or and Pick return the input arrays as they are, and Pick returns null on a null
 * or empty array.
 */
using System;
using TheGreatGame.Sim;
using UnityEngine;

namespace TheGreatGame.Client.View
{
    /// <summary>
    /// Набор моделей, текстур и анимаций города: по эпохам, по достатку домов, природа и люди.
    /// </summary>
    public sealed class ArtSet : ScriptableObject
    {
        /// <summary>
        /// StyleFor indexes this array by epoch minus one and clamps the index, so the order of
        /// entries follows the epochs.
        /// </summary>
        [Header("Styles by epoch: Основание, Деревня, Городок, Город")]
        public EpochStyle[] Styles;

        [Header("Homes, poorest to richest")]
        public GameObject[] Cabins;
        public GameObject[] Cottages;
        public GameObject[] StoneHouses;
        public GameObject[] Manors;
        [Header("Work")]
        public GameObject[] Workshops;

        /// <summary>Хозяйственные постройки и хижины.</summary>
        public GameObject[] Barns;
        public GameObject[] Huts;

        [Header("Town centre")]
        public GameObject Keep;

        /// <summary>Ярусы донжона.</summary>
        public GameObject[] KeepStack;
        public GameObject Well;
        public GameObject Brazier;
        public GameObject[] Stalls;
        public GameObject[] Props;
        public GameObject[] Fences;

        [Header("Building sites")]
        public GameObject[] Scaffolds;

        /// <summary>Кучи материала на стройке.</summary>
        public GameObject[] SitePiles;

        [Header("Nature")]
        public GameObject[] Trees;

        public GameObject[] Pines;
        public GameObject[] Rocks;
        public GameObject[] Bushes;
        public GameObject[] GrassClumps;

        [Header("Ground textures")]
        public Texture2D Grass;

        public Texture2D Earth;
        public Texture2D Field;
        public Texture2D Cliff;

        [Header("People")]
        public GameObject Lord;

        public CrowdModel[] Folk;
        public CrowdModel[] Soldiers;
        public AnimationClip Idle;
        public AnimationClip Walk;
        public AnimationClip Run;
        public AnimationClip Work;

        /// <summary>
        /// Holds the cached asset; it stays null if the asset is missing.
        /// </summary>
        private static ArtSet _current;
        /// <summary>
        /// Kept apart from _current so that a missing asset is looked up only once; a null result
        /// is cached as well.
        /// </summary>
        private static bool _looked;

        /// <summary>Ассет из Resources (Art/ArtSet); null, если его нет.</summary>
        public static ArtSet Current
        {
            get
            {
                if (!_looked)
                {
                    // Resources.Load returns null when nothing exists at this path, and the flag
                    // below is set anyway.
                    _current = Resources.Load<ArtSet>("Art/ArtSet");
                    _looked = true;
                }
                return _current;
            }
        }

        /// <summary>Стиль по эпохе (с 1); null, если стилей нет.</summary>
        public EpochStyle StyleFor(int epoch)
        {
            if (Styles == null || Styles.Length == 0) return null;
            // Epochs outside the range clamp to an end: epoch 0 gives index 0, and epoch 7 with
            // four styles gives index 3.
            return Styles[Mathf.Clamp(epoch - 1, 0, Styles.Length - 1)];
        }

        /// <summary>Свои модели эпохи, если заданы; иначе — общие.</summary>
        public static GameObject[] Or(GameObject[] epochs, GameObject[] fallback)
            => epochs != null && epochs.Length > 0 ? epochs : fallback;

        /// <summary>Вариант по зерну; отрицательное зерно тоже годится.</summary>
        public static GameObject Pick(GameObject[] options, int seed)
        {
            if (options == null || options.Length == 0) return null;
            // C# % keeps the sign of the seed, so the length is added before a second modulo: seed
            // -5 with 3 options gives -2, then 1, then 1, and seed 7 gives 1, then 4, then 1.
            return options[(seed % options.Length + options.Length) % options.Length];
        }
    }

    /// <summary>Модели одной эпохи.</summary>
    [Serializable]
    public sealed class EpochStyle
    {
        /// <summary>Название эпохи.</summary>
        public string Name;

        /// <summary>По достаткам: от хижины до усадьбы.</summary>
        public GameObject[] Cabins, Cottages, StoneHouses, Manors;

        public GameObject[] Workshops;
        public GameObject Castle, Pavilion, Seat, MarketCentre;

        /// <summary>Знамёна.</summary>
        public GameObject[] Banners;

        public GameObject[] Stalls;
    }
}
