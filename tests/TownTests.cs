/*
 * Builds three-bar towns directly and checks that capacities convert from percent, that a round's
 * figures match the bars and agents, and that short lifespans cause deaths. It also checks how
 * alpha steers scores and when rounds are appended to a file.
 */
using System.IO;
using Xunit;

namespace BARGAME.Tests
{
    public unsafe class TownTests
    {
        private static Town* build(int numagents, bool ispercentcap, int avgage, int alpha)
        {
            int* barcap = stackalloc int[] { 60, 25, 15 };
            return Module1.constructtown((Town*)Module1.@new(60u), 3, numagents, barcap, ispercentcap, 5, avgage, alpha);
        }

        [Fact]
        public void CapacitiesAreInPercentOfTheAgentsOrInHeads()
        {
            Town* percent = build(200, true, 60, 20);
            Town* heads = build(200, false, 60, 20);
            // With 200 agents, 60, 25 and 15 percent become 120, 50 and 30.
            Assert.Equal(new[] { 120, 50, 30 }, new[] { percent->bars[0].capacity, percent->bars[1].capacity, percent->bars[2].capacity });
            Assert.Equal(new[] { 60, 25, 15 }, new[] { heads->bars[0].capacity, heads->bars[1].capacity, heads->bars[2].capacity });
        }

        [Fact]
        public void ARoundsFiguresAgreeWithEachOther()
        {
            Town* town = build(100, true, 60, 20);
            std.AnsiString file = default(std.AnsiString);
            int wins = 0;
            for (int round = 0; round < 50; round++)
            {
                pass_graph* g = Module1.playround(town, &file);
                int winningbars = 0;
                int winners = 0;
                for (int b = 0; b < 3; b++)
                {
                    if (town->bars[b].attendance <= town->bars[b].capacity)
                    {
                        winningbars++;
                        winners += town->bars[b].attendance;
                    }
                }
                wins += winningbars;
                int ages = 0;
                for (int i = 0; i < 100; i++)
                {
                    ages += g->agedist[i];
                }
                Assert.Equal(winningbars, g->winningbars);
                Assert.Equal(winners, g->winners);
                // bardist accumulates across rounds, so it is compared with the running total of
                // wins.
                Assert.Equal(wins, g->bardist[0] + g->bardist[1] + g->bardist[2]);
                // Every one of the 100 agents falls in exactly one age bucket.
                Assert.Equal(100, ages);
                Assert.InRange(g->avgstratscores, 0.0, g->beststrat);
            }
            Assert.True(town->graph->winners > 0);
        }

        [Fact]
        public void ShortLivesBringDeathsAndNewbornsInTheirPlace()
        {
            Town* town = build(100, true, 2, 20);
            std.AnsiString file = default(std.AnsiString);
            int deaths = 0;
            for (int round = 0; round < 10; round++)
            {
                deaths += Module1.playround(town, &file)->numdeaths;
            }
            int* ages = town->graph->agedist;
            // avgage 2 gives lifespans of 2 to 4, so each agent dies at least twice in 10 rounds.
            Assert.True(deaths >= 100);
            // After the rebirth check, an age is always below the lifespan, which is at most 4.
            Assert.Equal(100, ages[0] + ages[1] + ages[2] + ages[3]);
        }

        [Fact]
        public void ScoresMoveTowardTheOutcomeByAlphaPercent()
        {
            Town* still = build(100, true, 60, 0);
            Town* last = build(100, true, 60, 100);
            std.AnsiString file = default(std.AnsiString);
            for (int round = 0; round < 20; round++)
            {
                // With alpha 0, scores stay at their starting 0.
                Assert.Equal(0.0, Module1.playround(still, &file)->beststrat);
                Module1.playround(last, &file);
            }
            Assert.Equal(1.0, last->graph->beststrat);
            for (int i = 0; i < 100; i++)
            {
                for (int k = 0; k < 5; k++)
                {
                    // With alpha 100, each score equals its strategy's last outcome.
                    Assert.Contains(last->agents[i].strategies[k].score, new[] { 0.0, 1.0 });
                }
            }
        }

        [Fact]
        public void EachRoundAppendsALineToTheNamedFileAndAnEmptyNameWritesNone()
        {
            string path = Path.GetTempFileName();
            // The name is reserved and then removed, so the file holds only appended lines.
            File.Delete(path);
            std.AnsiString file = default(std.AnsiString);
            fixed (byte* name = System.Text.Encoding.Default.GetBytes(path))
            {
                // The bytes are copied because the fixed buffer is released after this block.
                Module1.assign(&file, (sbyte*)name, (uint)path.Length);
            }
            std.AnsiString empty = default(std.AnsiString);
            Town* town = build(100, true, 60, 20);
            for (int round = 0; round < 3; round++)
            {
                Module1.playround(town, &file);
                Module1.playround(town, &empty);
            }
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(3, lines.Length);
            // Rounds alternate between the named and the empty file, so rounds 1, 3 and 5 are
            // written and the last line starts with 5.
            Assert.StartsWith("5 ", lines[2]);
            File.Delete(path);
        }
    }
}
