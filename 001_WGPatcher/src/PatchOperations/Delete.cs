/*
 * Removes one keyed element from a collection. Only the keyed overload acts; the property-value
 * and whole-collection overloads both throw InvalidPatchOperationException, so a delete always
 * needs a key naming its element.
 */
namespace WGPatcher.PatchOperations
{
	using moddingSuite.Model.Ndfbin;
	using moddingSuite.Model.Ndfbin.Types.AllTypes;

	using WGPatcher.Actions;

	public class Delete : PatchOperation
	{
		public Delete() : base(true, false) { }

		public override void Apply(Patch patcher, IValueHolder target, NdfValueWrapper value, NdfBinary manager)
		{
			throw new InvalidPatchOperationException("Delete", "property value");
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager)
		{
			throw new InvalidPatchOperationException("Delete", "property value");
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager, string key)
		{
			// The element found by key goes straight to Remove with no check of its own, so a key
			// that matches nothing is left to FindListElement and Remove to handle.
			target.Remove(target.FindListElement(key));
		}
	}
}
