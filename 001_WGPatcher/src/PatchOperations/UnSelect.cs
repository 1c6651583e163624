/*
 * Leaves the current selection by popping the top holder off patcher.Context, the stack Select
 * pushes onto. All three overloads behave the same way and ignore their target, value and key, so
 * unselecting needs no arguments.
 */
namespace WGPatcher.PatchOperations
{
	using moddingSuite.Model.Ndfbin;
	using moddingSuite.Model.Ndfbin.Types.AllTypes;

	using WGPatcher.Actions;

	public class UnSelect : PatchOperation
	{
		public UnSelect() : base(false, false) { }

		public override void Apply(Patch patcher, IValueHolder target, NdfValueWrapper value, NdfBinary manager)
		{
			patcher.Context.Pop();
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager)
		{
			patcher.Context.Pop();
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager, string key)
		{
			patcher.Context.Pop();
		}
	}
}
