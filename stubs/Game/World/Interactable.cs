// Stand-in for the game's interaction interfaces (Assembly-CSharp): things a player can use, and objects with a shared id.

/// <summary>
/// Something a player can use. Interact runs on the user's machine and asks the server;
/// the server runs ServerExecute(fromClient) and then every machine runs AllExecute.
/// </summary>
public partial interface Interactable
{
    void Interact();

    void LocalExecute();

    void AllExecute();

    void ServerExecute(int fromClient);

    void RemoveObject();

    string GetName();

    bool IsStarted();
}

/// <summary>An object every machine knows under the same id (the resource manager's key).</summary>
public partial interface SharedObject
{
    void SetId(int id);

    int GetId();
}
