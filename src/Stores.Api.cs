namespace Stores.Api {
}
