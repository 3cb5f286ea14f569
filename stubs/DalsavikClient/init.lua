-- Stand-in of the game client's init.lua (the launcher re-verifies this file before each start).
print("Dalsavik stand-in client")
