/*
 * Moves the patcher into a nested scope by pushing a holder onto patcher.Context, the stack that
 * UnSelect pops. Selecting a whole collection pushes its holder. A keyed selection pushes the
 * matching element, but only when that element holds a collection.
 */
namespace WGPatcher.PatchOperations
{
	using moddingSuite.Model.Ndfbin;
	using moddingSuite.Model.Ndfbin.Types.AllTypes;

	using WGPatcher.Actions;

	public class Select : PatchOperation
	{
		public Select() : base(false, false) { }

		public override void Apply(Patch patcher, IValueHolder target, NdfValueWrapper value, NdfBinary manager)
		{

		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager)
		{
			patcher.Context.Push(targetHolder);
		}

		public override void Apply(Patch patcher, IValueHolder targetHolder, NdfCollection target, NdfValueWrapper value, NdfBinary manager, string key)
		{
			var element = target.FindListElement(key);

			// Only nested lists can become a context. For any other element, a message is printed
			// and the stack is left unchanged, so a following UnSelect would pop the enclosing
			// context instead.
			if (element.Value is NdfCollection)
			{
				patcher.Context.Push(element);
			}
			else
			{
				System.Console.WriteLine("ERROR: Attempt was made to select into non-nested-list context");
			}
		}
	}
}
