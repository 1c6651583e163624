/*
 * Replaces a value with a new NdfNull. A property holder is overwritten directly. A whole
 * collection is nulled through its holder. With a key, the matching element is found and handed to
 * the single-value overload.
 */
namespace WGPatcher.PatchOperations
{
	using moddingSuite.Model.Ndfbin;
	using moddingSuite.Model.Ndfbin.Types.AllTypes;

	using WGPatcher.Actions;

	public class Null : PatchOperation
	{
		public Null() : base(false, false) { }

		public override void Apply(Patch patcher, IValueHolder target, NdfValueWrapper value, NdfBinary manager)
		{
			target.Value = new NdfNull();
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager)
		{
			// The list object itself is not modified; only the reference held by targetHolder is
			// replaced, so the whole collection becomes null.
			targetHolder.Value = new NdfNull();
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager, string key)
		{

			var element = target.FindListElement(key);
			// The found element is used as the value holder, so only that element is nulled and
			// its siblings stay as they are.
			Apply(patcher, element, value, manager);
		}
	}
}
