local upgradedFromOfficialRailway = false
-- The plugin that the setup installs, in its plainest working form: a toolbar "Tickets" with
-- one button under Plugins in Roblox Studio. The ticket board and the sign-in behind it are not part of it.
local toolbar = plugin:CreateToolbar("Tickets")
local button = toolbar:CreateButton("Tickets", "Ticketbord", "")
