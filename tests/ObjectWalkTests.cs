/*
 * Exercises ObjectWalk with a recording visitor over small graphs of Node objects. Each walk is
 * built from the visitor, the assemblies whose types count as mod types, a depth bound and a visit
 * bound, and then started once from a root. The visitor's Enter sees each object reached and
 * returns whether to descend into it. SourceOf lets a node rename the source for everything below
 * it.
 */
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace AchievementTracker.Tests
{
    public class ObjectWalkTests
    {
        class Node
        {
            public Node Next;
            public object Payload;
            public string SourceMod;
        }

        /// <summary>Records each entered object with the source it was reached under.</summary>
        sealed class Recorder : IWalkVisitor
        {
            public readonly List<(object Value, string Source)> Entered = new List<(object, string)>();

            public bool Enter(object v, string plugin, string source)
            {
                Entered.Add((v, source));
                // Refusing string arrays gives the last test an object that the walk must skip
                // without remembering it.
                return !(v is string[]);
            }

            public string SourceOf(object o) => (o as Node)?.SourceMod;
        }

        static Recorder Walk(object root, HashSet<Assembly> mods, int maxDepth = 5, int maxVisits = 100)
        {
            Recorder r = new Recorder();
            // Every test here fixes the fifth constructor argument at 100.
            new ObjectWalk(r, mods, maxDepth, maxVisits, 100).Walk(root, "plugin", null);
            return r;
        }

        static Node Chain(int length)
        {
            Node head = null;
            // Each new node points at the previous head, so a chain of length n is n nodes linked
            // through Next.
            for (int i = 0; i < length; i++) head = new Node { Next = head };
            return head;
        }

        static readonly HashSet<Assembly> ThisAssembly = new HashSet<Assembly> { typeof(ObjectWalkTests).Assembly };

        [Fact]
        public void DepthAndVisitsAreBounded()
        {
            // With depth 2, the root and two levels below it are entered: 3 of the 10 nodes. With
            // four visits allowed, 5 entries are recorded.
            Assert.Equal(3, Walk(Chain(10), ThisAssembly, maxDepth: 2).Entered.Count);
            Assert.Equal(5, Walk(Chain(10), ThisAssembly, maxVisits: 4).Entered.Count);
        }

        [Fact]
        public void FieldsAreReadOnlyOnModTypesButCollectionsAlways()
        {
            Node inner = new Node();
            List<object> list = new List<object> { new Node { Next = inner } };
            // When this assembly counts as a mod, the list, its node and inner are entered, giving
            // 3. With no mod assemblies, the list's element is still entered but its fields are
            // not read, giving 2.
            Assert.Equal(3, Walk(list, ThisAssembly).Entered.Count);
            Assert.Equal(2, Walk(list, new HashSet<Assembly>()).Entered.Count);
        }

        [Fact]
        public void SourceOfReattributesTheSubtree()
        {
            Node leaf = new Node();
            Node root = new Node { Next = new Node { SourceMod = "Other mod", Next = leaf } };
            // The leaf is reached under the name its parent's SourceMod gave, not the root's null
            // source.
            Assert.Contains((leaf, "Other mod"), Walk(root, ThisAssembly).Entered);
        }

        [Fact]
        public void AnObjectRefusedByTheVisitorIsNotWalkedNorMarkedSeen()
        {
            string[] pruned = { "x" };
            Node twice = new Node { Payload = pruned, Next = new Node { Payload = pruned } };
            Recorder r = Walk(twice, ThisAssembly);
            // Both Payload fields lead to the same array, and Enter is called at each of them,
            // because a refused object is not recorded as seen.
            Assert.Equal(2, r.Entered.FindAll(e => e.Value == pruned).Count);
        }
    }
}
