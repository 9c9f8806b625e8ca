/*
 * Once registered, marks every material of its shape as environment mapped. Rendering is left to
 * the base render component unchanged.
 */
using System;
using Microsoft.Xna.Framework;
using GarageGames.Torque.Core;
using GarageGames.Torque.Components;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.XNA;
using GarageGames.Torque.T3D;
using GarageGames.Torque.TS;
using GarageGames.Torque.MathUtil;

namespace GarageGames.Torque.Examples.MarbleDemo
{
    class AstrolabeComponent : TSRenderComponent
    {
        protected override bool _OnRegister(TorqueObject owner)
        {
            // Registration stops if the base fails, because _shapeInstance is read only after base
            // registration has succeeded.
            if (!base._OnRegister(owner))
            {
                return false;
            }

            // set the materials to have the enviro flag
            Material[] materials = _shapeInstance.GetShape().materialList;
            for (int i = 0; i < materials.Length; i++)
            {
                // The flag is OR-ed in, so flags already set on each material are kept.
                materials[i].Flags |= MaterialFlags.EnviroMapped;
            }
            return true;
        }

        public override void Render(SceneRenderState sceneRenderState)
        {
            base.Render(sceneRenderState);
        }
    }
}
