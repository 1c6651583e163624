/*
 * Empties a whole collection through either collection overload, including the keyed one. Applying
 * it to a single property value is refused with InvalidPatchOperationException.
 */
namespace WGPatcher.PatchOperations
{
	using moddingSuite.Model.Ndfbin;
	using moddingSuite.Model.Ndfbin.Types.AllTypes;

	using WGPatcher.Actions;

	public class Clear : PatchOperation
	{
		public Clear() : base(false, false) { }

		public override void Apply(Patch patcher, IValueHolder target, NdfValueWrapper value, NdfBinary manager)
		{
			// A lone value has no elements to clear, so the operation throws rather than doing
			// nothing.
			throw new InvalidPatchOperationException("Clear", "property value");
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager)
		{
			target.Clear();
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager, string key)
		{
			// The key is ignored here: the entire collection is cleared, not only the element the
			// key would match.
			target.Clear();
		}
	}
}
