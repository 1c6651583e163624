/*
 * Appends a value to an NDF collection and rejects single-value targets with
 * InvalidPatchOperationException, which is also defined here.
 */
using System;
using WGPatcher.Actions;
using moddingSuite.Model.Ndfbin;
using moddingSuite.Model.Ndfbin.Types.AllTypes;

namespace WGPatcher.PatchOperations
{
    public class Add : PatchOperation
    {
        /// <summary>
        /// Needs a value but no key.
        /// </summary>
        public Add() : base(false, true) {  }

        // Add never works on a target that holds a single value
        public override void Apply(Patch patcher, IValueHolder target, NdfValueWrapper value, NdfBinary manager)
        {
            throw new InvalidPatchOperationException("Add", "property value");
        }

        public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager)
        {
            target.Add(new CollectionItemValueHolder(value, manager));
        }

        /// <summary>
        /// The key is ignored, so the value is still appended at the end of the collection.
        /// </summary>
        public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager, string key)
        {
            target.Add(new CollectionItemValueHolder(value, manager));
        }
    }

    /// <summary>
    /// Carries the operation and target names; for a single-value target the message reads Cannot
    /// apply operation Add to property value.
    /// </summary>
    public class InvalidPatchOperationException : Exception
    {
        public string OperationName { get; private set; }
        public string TargetType { get; private set; }

        public InvalidPatchOperationException(string operationName, string targetType)
            : base("Cannot apply operation " + operationName + " to " + targetType)
        {
            this.OperationName = operationName;
            this.TargetType = targetType;
        }
    }
}
