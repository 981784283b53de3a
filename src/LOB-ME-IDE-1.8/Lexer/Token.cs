namespace codelanguage
{
}
