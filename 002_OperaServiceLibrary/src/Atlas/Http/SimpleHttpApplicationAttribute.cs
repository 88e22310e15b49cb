namespace Atlas.Http
{
}
