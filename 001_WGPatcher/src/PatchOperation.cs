/*
 * Base for the operations a patch performs on NDF data. Each operation implements three Apply
 * overloads: one for a single value holder, one for a whole collection, and one for a collection
 * element found by key. RequiresKey and RequiresValue are fixed by each subclass's constructor and
 * tell the caller what input the operation needs.
 */
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types.AllTypes;

namespace WGPatcher
{
    public abstract class PatchOperation
    {
        public bool RequiresKey { get; private set; }
        public bool RequiresValue { get; private set; }

        protected PatchOperation(bool requiresKey, bool requiresValue)
        {
            this.RequiresKey = requiresKey;
            this.RequiresValue = requiresValue;
        }

        public abstract void Apply(Actions.Patch patcher, IValueHolder target, NdfValueWrapper value, NdfBinary manager);
        public abstract void Apply(Actions.Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager);
        public abstract void Apply(Actions.Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager, string key);
    }
}
