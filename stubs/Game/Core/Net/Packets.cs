// Stand-in for the game's packet id tables (Assembly-CSharp): the ids each direction's handler tables are keyed by.
// The world's own messages (creatures, resources, buildings, chests) use ids from 100 up; mods use ids far above.

/// <summary>Sent from the server to clients.</summary>
public enum ServerPackets
{
    welcome = 1,
    lobbyData = 2,
    startGame = 3,
    spawnPlayer = 4,
    playerPosition = 5,
    playerDisconnect = 6,
    playerHp = 7,
    playerDied = 8,
    respawnPlayer = 9,
    hitPlayer = 10,
    weaponInHand = 11,
    dropItemAtPosition = 21,
    dropPowerupAtPosition = 22,
    pickupItem = 23,
    interact = 25,
    buildItem = 26,
    spawnMob = 30,
    mobDamage = 31,
    mobAttack = 32,
    killMob = 33,
    hitResource = 34,
    shipStatus = 35,
    shrineStart = 36,
    newDay = 37,
    dayTime = 38,
    gameOver = 39,
    sendMessage = 40,
}

/// <summary>Sent from a client to the server.</summary>
public enum ClientPackets
{
    welcomeReceived = 1,
    lobbyMemberData = 2,
    playerPosition = 3,
    playerFinishedLoading = 4,
    chatMessage = 5,
    playerHp = 6,
    playerDied = 7,
    playerHit = 8,
    weaponInHand = 9,
    dropItem = 10,
    pickupItem = 11,
    interact = 12,
    playerDamageMob = 13,
    shipStatus = 14,
    playerArmor = 15,
    hitResource = 16,
    requestBuild = 17,
}
