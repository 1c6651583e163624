/*
 * Replaces values: a single holder's value, a whole collection, or one element of a collection
 * located by key.
 */
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types.AllTypes;
using WGPatcher.Actions;

namespace WGPatcher.PatchOperations
{
    public class Set : PatchOperation
    {
        public Set() : base(false, true) { }

        public override void Apply(Patch patcher, IValueHolder target, NdfValueWrapper value, NdfBinary manager)
        {
            target.Value = value;
        }

        public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager)
        {
            // A whole collection can only be replaced by another collection or by null, and it is
            // swapped through its owning holder, so target itself is left unchanged.
            if (value is NdfCollection || value is NdfNull)
            {
                targetHolder.Value = value;
            }
            else
            {
                throw new InvalidPatchOperationException("Add", "property value");
            }
        }

        public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager, string key)
        {
            // FindListElement resolves the key as a map key or a numeric index and throws if
            // nothing matches.
            var ele = target.FindListElement(key);
            ele.Value = value;
        }
    }
}
