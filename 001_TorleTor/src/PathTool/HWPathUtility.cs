namespace TorleTor.PathTool
{
}
