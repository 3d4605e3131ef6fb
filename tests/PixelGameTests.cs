/*
 * Drives each PixelGames game with a fixed tick and reads its private state through Peer.Field.
 * The tests check that every game first fills the screen with its boot colour, then draws the same
 * picture for the same seed and a different one for another seed. They also check that three games
 * score by their own rules.
 */
using System.Collections.Generic;
using System.Linq;
using Aldara.PastelScrap;
using UnityEngine;
using Xunit;
using static PastelScrap.Tests.Peer;

namespace PastelScrap.Tests
{
    public class PixelGameTests
    {
        /// <summary>
        /// One tick is 1/15 s, so Play advances a game in fixed steps, independent of any frame
        /// rate.
        /// </summary>
        const float Tick = 1f / 15f;

        static PixelGames Play(int game, int seed, float seconds)
        {
            var px = new PixelGames();
            px.Begin(game, seed);
            // The loop runs about seconds × 15 steps, for example about 300 for 20 s and about 9
            // for 0.6 s; with 0 s it runs none and leaves the game just after Begin.
            for (int i = 0; i < seconds / Tick; i++) px.Step(Tick);
            return px;
        }

        static int Score(PixelGames px) => (int)Field(px, "_score");

        [Fact]
        public void EachGameBootsThenPlaysTheSamePictureForTheSameSeed()
        {
            for (int g = 0; g < PixelGames.Count; g++)
            {
                bool Boot(Color32 c) => c.r == 255 && c.g == 214 && c.b == 226;
                Assert.True(Play(g, 7, 0.6f).Tex.GetPixels32().Count(Boot) > PixelGames.W * PixelGames.H * 9 / 10);
                var a = Play(g, 7, 20f);
                Assert.False(a.Tex.GetPixels32().Count(Boot) > PixelGames.W * PixelGames.H / 2);
                // A second run with the same seed must give identical pixels, and seed 8 must give
                // different ones.
                Assert.Equal(a.Tex.GetPixels32(), Play(g, 7, 20f).Tex.GetPixels32());
                Assert.NotEqual(a.Tex.GetPixels32(), Play(g, 8, 20f).Tex.GetPixels32());
                // Fax Tetris starts its score over whenever its board fills; its rule is below.
                Assert.True(g == 2 || Score(a) > 0, "game " + g);
            }
        }

        [Fact]
        public void GamesScoreByTheirOwnRule()
        {
            // Snake: one segment more for each heart eaten.
            var snake = Play(1, 7, 20f);
            // The snake list must hold four segments plus one for every point scored.
            Assert.Equal(4 + Score(snake), ((List<Vector2Int>)Field(snake, "_snake")).Count);

            // Brick Breaker: one point for each brick broken.
            var bricks = Play(5, 7, 20f);
            // Broken bricks are the false cells of the grid, and each must equal one point.
            Assert.Equal(Score(bricks), ((bool[,])Field(bricks, "_bricks")).Cast<bool>().Count(b => !b));

            // Fax Tetris: a full row flashes, clears and scores a point.
            var fax = Play(2, 7, 0f);
            // The game is stepped for up to 60 s of ticks until _clearRow stops being negative,
            // which marks a row chosen for clearing.
            for (int i = 0; i < 60 / Tick && (int)Field(fax, "_clearRow") < 0; i++) fax.Step(Tick);
            int row = (int)Field(fax, "_clearRow"), score = Score(fax);
            var board = (int[,])Field(fax, "_board");
            // The chosen row must be full across all 10 columns before it is cleared.
            Assert.True(row >= 0 && Enumerable.Range(0, 10).All(x => board[x, row] != 0));
            // Five more ticks let the flash and clear finish, after which the score must have
            // risen by exactly one.
            for (int i = 0; i < 5; i++) fax.Step(Tick);
            Assert.Equal(score + 1, Score(fax));
            Assert.Contains(Enumerable.Range(0, 10), x => board[x, 0] == 0);
        }
    }
}
