/*
 * Turns one bone toward a world point by layering a yaw and pitch offset on top of whatever
 * rotation the animation gave it. Create reads the bone's own forward and up directions from the
 * mesh bind pose and returns null when the bone has no bind pose. Each Aim call then finds the
 * animated pose, works out the target direction in that pose's frame, and passes it to
 * AnklagerPresentationAim, which keeps the smoothed angles. The last animated and written
 * rotations are stored so the next call can tell whether the Animator has overwritten the bone
 * since.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AlsaTix
{
    internal sealed class AnklagerBoneAim
    {
        private readonly Transform _bone;
        private readonly Vector3 _gaze;
        private readonly Vector3 _up;
        private readonly Vector3 _side;
        private float _yaw;
        private float _pitch;
        private Quaternion _animated;
        private Quaternion _written;
        private bool _wrote;

        private AnklagerBoneAim(Transform bone, Vector3 gaze, Vector3 up)
        {
            _bone = bone;
            _gaze = gaze;
            _up = up;
            // The cross product of the orthonormal up and gaze axes is a unit vector perpendicular
            // to both, which completes the basis that Aim projects onto.
            _side = Vector3.Cross(up, gaze);
        }

        // The gaze is read out of the mesh's bind pose, so it is right for this
        // designed figure's face, not a universal convention.
        internal static AnklagerBoneAim Create(
            Transform bone, SkinnedMeshRenderer skin, Transform root)
        {
            if (bone == null || skin == null || skin.sharedMesh == null) return null;
            int index = Array.IndexOf(skin.bones, bone);
            Matrix4x4[] bindPoses = skin.sharedMesh.bindposes;
            if (index < 0 || index >= bindPoses.Length) return null;

            Matrix4x4 local = bindPoses[index];
            // A bind pose maps mesh space into bone space, so the root's directions are first
            // brought into the renderer's local space and then into the bone's rest frame.
            Vector3 headForward = local.MultiplyVector(
                skin.transform.InverseTransformDirection(root.forward)).normalized;
            Vector3 headUp = local.MultiplyVector(
                skin.transform.InverseTransformDirection(root.up)).normalized;
            // This keeps forward as it is and bends up to be exactly perpendicular to it.
            Vector3.OrthoNormalize(ref headForward, ref headUp);
            return new AnklagerBoneAim(bone, headForward, headUp);
        }

        // Reads back only what it wrote; a rotation the Animator already made is
        // blended on, never restated.
        internal void Aim(Vector3 look, float maxYaw, float maxPitch, float gain, float dt)
        {
            Quaternion current = _bone.localRotation;
            // If the bone still holds exactly the rotation written last call, nothing re-animated
            // it, so the stored animated pose is reused; otherwise the offset would be applied on
            // top of itself and grow every frame.
            Quaternion animated = _wrote && current == _written ? _animated : current;
            Transform parent = _bone.parent;
            Quaternion toLocal =
                Quaternion.Inverse((parent != null ? parent.rotation : Quaternion.identity) * animated);
            Vector3 wanted = toLocal * (look - _bone.position);

            float yaw, pitch;
            AnklagerPresentationAim.Wanted(
                Vector3.Dot(wanted, _gaze), Vector3.Dot(wanted, _side), Vector3.Dot(wanted, _up),
                out yaw, out pitch);
            AnklagerPresentationAim.Step(ref _yaw, ref _pitch, yaw, pitch, maxYaw, maxPitch, gain, dt);

            _animated = animated;
            // Yaw turns about the bone's up axis, then pitch turns about the side axis inside that
            // yawed frame.
            _written = animated
                * Quaternion.AngleAxis(_yaw, _up)
                * Quaternion.AngleAxis(-_pitch, _side);
            _wrote = true;
            _bone.localRotation = _written;
        }
    }
}
