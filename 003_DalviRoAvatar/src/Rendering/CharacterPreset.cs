using System;

using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    ///  Cast a human avatar can be built as.
    ///
    ///  The stick figure carries the body; this styles it: proportions, posture, skin, hair,
    ///  facial features and the colour of every garment.
    /// </summary>
    internal sealed class CharacterPreset
    {
        public string Id;
        public string DisplayName;

        /// <summary>
        /// The face and body proportions are multipliers where 1.0 keeps the design shape; Morph
        /// scales the head about its base by HeadSize, so 0.96 shrinks it by 4%.
        /// </summary>
        public double Height       = 1.78;
        public double Shoulders    = 1.00;
        public double Chest        = 1.00;
        public double Hips         = 1.00;
        public double Limbs        = 1.00;
        public double Hands        = 1.00;
        public double Feet         = 1.00;
        public double HeadSize     = 1.00;

        /// <summary>
        /// How high the arm meets the shoulder, as a multiple of the design height. 1.0 is
        /// where it was designed to hang.
        /// </summary>
        public double ShoulderJoint = 1.00;

        /// <summary>
        /// How far the body turns away from the camera, as a fraction of the three quarter
        /// look every figure stands in by default. 1.0 is the three quarter.
        /// </summary>
        public double Stance = 1.00;

        // posture: lean in rad
        public double PostureChest = 0;
        public double PostureNeck  = 0;
        public double PostureHead  = 0;

        public byte[] Skin       = { 225, 183, 152 };
        public byte[] HairColor  = {  50,  37,  29 };
        public HairStyle Hair;

        /// <summary>
        /// Morph reads only BrowWeight, JawWidth, NoseProjection and CheekFullness, and skips any
        /// that is exactly 1.0. BrowWeight 1.15 pushes the brow peak forward by 0.15 × 0.006 =
        /// 0.0009.
        /// </summary>
        public double BrowWeight = 1.00;
        public double LipWeight  = 1.00;
        public double JawWidth   = 1.00;
        public double NoseProjection = 1.00;
        public double CheekFullness  = 1.00;
        public double EyeSpacing     = 1.00;
        public double EyeSize        = 1.00;

        public byte[] Top        = {  57, 108, 168 };
        public byte[] TopDark    = {  40,  79, 129 };
        public byte[] Accent     = {  90,  96,  66 };
        public byte[] Trouser    = {  63,  70,  86 };
        public byte[] Shoe       = {  34,  32,  36 };
        public byte[] Belt       = {  49,  38,  33 };
        public byte[] Iris       = {  74,  96,  84 };

        public bool ShoulderStrap;            // a strap over a T-shirt
        public bool Jacket;                   // a zipped jacket
        public bool Female;

        /// <summary>
        ///  The male preset: a tall figure with side-swept hair and a shoulder strap.
        /// </summary>
        public static CharacterPreset Leon()
        {
            // Every call builds a new instance with its own colour arrays, so one figure's preset
            // can be edited without touching another's.
            return new CharacterPreset
            {
                Id = "leon", DisplayName = "Leo",
                Height      = 1.80,
                Shoulders   = 1.00, Chest = 1.00, Hips = 0.96,
                ShoulderJoint = 1.00,
                PostureChest   = 2.5 * Math.PI / 180.0,
                PostureNeck    = 3.0 * Math.PI / 180.0,
                PostureHead    = -3.0 * Math.PI / 180.0,
                Limbs = 1.00, Hands = 1.00, Feet = 1.00,
                HeadSize    = 0.96,
                Stance      = 1.00,                 // three quarter
                Hair        = HairStyle.SideSwept,
                ShoulderStrap = true,
                Jacket      = false,
                Skin        = new byte[] { 228, 190, 163 }, HairColor = new byte[] { 196, 160,  96 },
                Top         = new byte[] {  44,  50,  62 }, TopDark   = new byte[] {  33,  38,  48 },
                Accent      = new byte[] {  96, 100,  72 }, Trouser   = new byte[] {  62,  82, 118 }, Shoe = new byte[] { 34, 32, 34 },
                Belt        = new byte[] {  46,  40,  34 }, Iris      = new byte[] {  96, 126, 140 },
                BrowWeight  = 1.15, LipWeight = 0.90, JawWidth = 1.04,
                NoseProjection    = 1.00, CheekFullness  = 0.95, EyeSpacing = 1.00,
                EyeSize = 1.00,
                Female      = false,
            };
        }

        /// <summary>
        ///  The female preset: a ponytail, a zipped jacket and slighter proportions.
        /// </summary>
        public static CharacterPreset Claire()
        {
            return new CharacterPreset
            {
                Id = "claire", DisplayName = "Claire",

                Height      = 1.70,
                Shoulders   = 0.88, Chest = 0.93, Hips = 1.06,
                ShoulderJoint = 0.93,
                Limbs = 0.90, Hands = 0.88, Feet = 0.90,
                HeadSize    = 1.01,
                Stance      = 0.92,
                Hair        = HairStyle.Ponytail,
                ShoulderStrap = false,
                Jacket      = true,

                Skin        = new byte[] { 236, 198, 172 }, HairColor = new byte[] {  96,  66,  44 },
                Top         = new byte[] { 186,  62,  58 }, TopDark   = new byte[] { 148,  44,  42 },
                Accent      = new byte[] {  42,  42,  48 }, Trouser   = new byte[] {  52,  66,  98 }, Shoe = new byte[] { 38, 34, 34 },
                Belt        = new byte[] {  44,  36,  32 }, Iris      = new byte[] { 108, 132, 128 },
                BrowWeight  = 0.72, LipWeight = 1.35, JawWidth = 0.94,
                NoseProjection = 0.9, CheekFullness = 1.18, EyeSpacing = 1.06,
                EyeSize     = 1.07,
                Female      = true,
            };
        }

        /// <summary>
        /// Only the exact, case-sensitive "claire" gives Claire; null, empty or unknown ids all
        /// fall back to Leon.
        /// </summary>
        public static CharacterPreset ById(string id)
        {
            return id == "claire" ? Claire() : Leon();
        }
    }
}
