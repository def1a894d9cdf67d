/*
 * Holds the town's native data and plays its rounds. constructtown allocates the bars, the agents
 * with grpsize strategies each and the figures block, and it gives every agent a random starting
 * age. In each playround, a strategy of each lag picks the bar with the most predicted room. Each
 * agent follows its best-scoring strategy, and bars at or under capacity win. Every strategy's
 * score then moves toward its outcome, agents age and are reborn, and the figures may be appended
 * to a file. rnd's seed in the town is the one random state that all of these draws advance.
 */
using System;
using System.IO;
using BARGAME;

namespace BARGAME
{
    /// <summary>
    /// A score runs from 0 to 1 and tracks how often this lag's choice won.
    /// </summary>
    public struct strategy
    {
        // The strategy predicts each bar's attendance as it was lag rounds back.
        public int lag;
        public double score;
    }

    public struct agent
    {
        public int age;
        public int lifespan;
        public unsafe strategy* strategies;
    }

    public unsafe struct bar
    {
        // The rounds of attendance a bar remembers, the most a strategy looks back.
        public const int memory = 10;
        public int capacity;
        public int attendance;
        /// <summary>
        /// A ring indexed by rounds % memory, zeroed at allocation, so rounds before the first read
        /// as empty.
        /// </summary>
        public fixed int history[bar.memory];
    }

    // One round's figures, one for each graph of Form2's lists.
    public struct pass_graph
    {
        public int winningbars;
        public int winners;
        public double avgstratscores;
        public double beststrat;
        public int numdeaths;
        /// <summary>
        /// Counts, per bar, the rounds it has won since the town was built; it is never reset.
        /// </summary>
        public unsafe int* bardist;
        /// <summary>
        /// 100 buckets of agent ages, with ages above 99 counted in the last.
        /// </summary>
        public unsafe int* agedist;
    }

    public struct Town
    {
        public int numbars;
        public int numagents;
        public int grpsize;
        public int avgage;
        public int alpha;
        public int rounds;
        public uint seed;
        public unsafe bar* bars;
        public unsafe agent* agents;
        public unsafe pass_graph* graph;
    }
}

internal static partial class Module1
{
    public unsafe static Town* constructtown(Town* t, int numbars, int numagents, int* barcap, bool ispercentcap, int grpsize, int avgage, int alpha)
    {
        t->numbars = numbars;
        t->numagents = numagents;
        t->grpsize = grpsize;
        t->avgage = avgage;
        t->alpha = alpha;
        // Setting the low bit keeps the seed nonzero, since xorshift maps 0 to 0 forever.
        t->seed = (uint)Environment.TickCount | 1u;
        t->bars = (bar*)Module1.newarray((uint)(numbars * sizeof(bar)));
        for (int i = 0; i < numbars; i++)
        {
            // Example: 60 percent of 200 agents gives 60*200/100 = 120.
            t->bars[i].capacity = ispercentcap ? (barcap[i] * numagents / 100) : barcap[i];
        }
        t->agents = (agent*)Module1.newarray((uint)(numagents * sizeof(agent)));
        for (int i = 0; i < numagents; i++)
        {
            agent* a = t->agents + i;
            a->strategies = (strategy*)Module1.newarray((uint)(grpsize * sizeof(strategy)));
            Module1.born(t, a);
            // Starting ages are spread over 0 to lifespan-1, so agents do not all die in the same
            // round.
            a->age = Module1.rnd(t, a->lifespan);
        }
        t->graph = (pass_graph*)Module1.newarray((uint)sizeof(pass_graph));
        t->graph->bardist = (int*)Module1.newarray((uint)(numbars * 4));
        t->graph->agedist = (int*)Module1.newarray(400u);
        return t;
    }

    public unsafe static void destroytown(Town* t)
    {
        for (int i = 0; i < t->numagents; i++)
        {
            Module1.deletearray(t->agents[i].strategies);
        }
        Module1.deletearray(t->agents);
        Module1.deletearray(t->bars);
        Module1.deletearray(t->graph->bardist);
        Module1.deletearray(t->graph->agedist);
        // The graph's arrays are freed before the graph, whose fields point to them.
        Module1.deletearray(t->graph);
    }

    // Plays one round of t and appends its figures to the file that file names, if any.
    public unsafe static pass_graph* playround(Town* t, std.AnsiString* file)
    {
        // What a strategy of each lag chooses: the bar with the most room predicted, or -1 (home).
        int* choice = stackalloc int[bar.memory + 1];
        for (int lag = 1; lag <= bar.memory; lag++)
        {
            choice[lag] = -1;
            int room = 0;
            for (int b = 0; b < t->numbars; b++)
            {
                bar* p = t->bars + b;
                // Reads the attendance of the round lag back. For example, rounds 3 and lag 5 give
                // (3-5+10)%10 = 8, a slot not yet written, so it reads 0. Adding memory keeps the
                // index non-negative because lag never exceeds memory.
                int num = p->capacity - p->history[(t->rounds - lag + bar.memory) % bar.memory];
                // Because room starts at 0, a bar predicted full or over is never picked, ties go
                // to the lower index, and no room at all means home.
                if (num > room)
                {
                    room = num;
                    choice[lag] = b;
                }
            }
        }
        for (int b = 0; b < t->numbars; b++)
        {
            t->bars[b].attendance = 0;
        }
        for (int i = 0; i < t->numagents; i++)
        {
            strategy* s = t->agents[i].strategies;
            strategy* best = s;
            for (int k = 1; k < t->grpsize; k++)
            {
                // Strict comparison keeps the earliest of equally scored strategies.
                if (s[k].score > best->score)
                {
                    best = s + k;
                }
            }
            if (choice[best->lag] >= 0)
            {
                t->bars[choice[best->lag]].attendance++;
            }
        }
        pass_graph* g = t->graph;
        g->winningbars = 0;
        g->winners = 0;
        for (int b = 0; b < t->numbars; b++)
        {
            bar* p = t->bars + b;
            if (p->attendance <= p->capacity)
            {
                g->winningbars++;
                g->winners += p->attendance;
                g->bardist[b]++;
            }
            // History is written only after the round's attendance is known, which the next
            // round's lag 1 reads.
            p->history[t->rounds % bar.memory] = p->attendance;
        }
        double sum = 0.0;
        g->beststrat = 0.0;
        g->numdeaths = 0;
        for (int i = 0; i < 100; i++)
        {
            g->agedist[i] = 0;
        }
        for (int i = 0; i < t->numagents; i++)
        {
            agent* a = t->agents + i;
            for (int k = 0; k < t->grpsize; k++)
            {
                strategy* s = a->strategies + k;
                int c = choice[s->lag];
                // Staying home counts as a loss.
                double won = (c >= 0 && t->bars[c].attendance <= t->bars[c].capacity) ? 1.0 : 0.0;
                // Moves alpha percent of the way to the outcome: score 0.5, won 1 and alpha 20
                // give 0.5+0.1 = 0.6. Alpha 100 sets the outcome itself and alpha 0 never moves.
                s->score += (won - s->score) * t->alpha / 100.0;
                sum += s->score;
                g->beststrat = Math.Max(g->beststrat, s->score);
            }
            a->age++;
            if (a->age >= a->lifespan)
            {
                Module1.born(t, a);
                g->numdeaths++;
            }
            // Reborn agents count at age 0.
            g->agedist[Math.Min(a->age, 99)]++;
        }
        g->avgstratscores = sum / ((double)t->numagents * t->grpsize);
        // Incremented before writing, so the first line carries round 1.
        t->rounds++;
        if (file->size != 0u)
        {
            File.AppendAllText(new string(file->ptr, 0, (int)file->size), t->rounds + " " + g->winningbars + " " + g->winners + " " + g->avgstratscores + " " + g->beststrat + " " + g->numdeaths + Environment.NewLine);
        }
        return g;
    }

    // A newborn: age 0, a lifespan between about half and one and a half times avgage, new strategies.
    private unsafe static void born(Town* t, agent* a)
    {
        a->age = 0;
        // avgage 60 gives 31 to 91; avgage 2 gives 2 to 4.
        a->lifespan = 1 + t->avgage / 2 + Module1.rnd(t, t->avgage + 1);
        for (int k = 0; k < t->grpsize; k++)
        {
            a->strategies[k].lag = 1 + Module1.rnd(t, bar.memory);
            a->strategies[k].score = 0.0;
        }
    }

    // 0 to n-1, from the town's xorshift state.
    private unsafe static int rnd(Town* t, int n)
    {
        uint x = t->seed;
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        t->seed = x;
        // n must be positive.
        return (int)(x % (uint)n);
    }
}
