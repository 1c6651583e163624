namespace WGPatcher.Actions
{
}
