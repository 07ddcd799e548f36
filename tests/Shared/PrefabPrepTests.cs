/*
 * Tests PrefabPrep on GameObjects built in code. FindChildRecursive is checked on a small tree
 * that repeats the name "Head" at the root, in a grandchild and in a later child. That tree shows
 * both the search order and the optional root match. AssignNetworkHash is checked on three
 * NetworkObjects, two of them given the same key, and each test destroys the objects it made.
 */
using ObnoTec.Shared;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ObnoTec.Tests.Shared
{
    // The prefab steps every plug-in's preparation takes.
    [Collection(SharedStaticsCollection.Name)]
    public class PrefabPrepTests
    {
        private static Transform Child(Transform parent, string name)
        {
            // Passing false to SetParent keeps the new child's local transform as created.
            Transform child = new GameObject(name).transform;
            child.SetParent(parent, false);
            return child;
        }

        [Fact]
        public void FindChildRecursiveSearchesDepthFirstBelowTheRoot()
        {
            // The root is also named "Head", so the search result shows whether the root was
            // included.
            Transform root = new GameObject("Head").transform;
            Transform first = Child(root, "Body");
            Transform deep = Child(first, "Head");
            Child(root, "Head");

            // The first child's subtree is searched before the next child; the root itself only
            // counts when asked.
            Assert.Same(deep, PrefabPrep.FindChildRecursive(root, "Head"));
            // With the extra true argument, the root matches before any child is visited.
            Assert.Same(root, PrefabPrep.FindChildRecursive(root, "Head", true));
            // The lookup is case-sensitive, so "head" matches none of the three.
            Assert.Null(PrefabPrep.FindChildRecursive(root, "head"));
            // A null root gives null instead of throwing.
            Assert.Null(PrefabPrep.FindChildRecursive(null, "Head"));
            Object.DestroyImmediate(root.gameObject);
        }

        [Fact]
        public void TheNetworkHashDependsOnlyOnTheKey()
        {
            GameObject first = new GameObject("A");
            first.AddComponent<NetworkObject>();
            GameObject second = new GameObject("B");
            second.AddComponent<NetworkObject>();
            GameObject other = new GameObject("C");
            other.AddComponent<NetworkObject>();

            // The third argument is passed as null in every call here.
            PrefabPrep.AssignNetworkHash(first, "zenririx.test.Creature", null);
            PrefabPrep.AssignNetworkHash(second, "zenririx.test.Creature", null);
            PrefabPrep.AssignNetworkHash(other, "zenririx.test.Other", null);

            uint hash = first.GetComponent<NetworkObject>().PrefabIdHash;
            // A zero hash would fail here, so the assigned hash must be non-zero.
            Assert.NotEqual(0u, hash);
            // The two objects have different names but share a key and get the same hash, so the
            // object's name does not count.
            Assert.Equal(hash, second.GetComponent<NetworkObject>().PrefabIdHash);
            Assert.NotEqual(hash, other.GetComponent<NetworkObject>().PrefabIdHash);
            Object.DestroyImmediate(first);
            Object.DestroyImmediate(second);
            Object.DestroyImmediate(other);
        }
    }
}
