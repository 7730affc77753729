-- RoCaptain's Roblox Studio plugin. It pairs with the RoCaptain app on this PC through the app's
-- local web server, then carries out the app's orders (look at the place, find sounds, upload
-- pictures) and sends back plain text answers for the AI.
-- Written in Lua that both Studio and Lua 5.1 run.

local HttpService = game:GetService("HttpService")
local Selection = game:GetService("Selection")
local AssetService = game:GetService("AssetService")

local FIRST_PORT, PORT_COUNT = 47821, 3   -- Bridge.FirstPort and Bridge.PortCount
local CONTAINERS = { "Workspace", "ReplicatedFirst", "ReplicatedStorage", "ServerScriptService", "ServerStorage",
	"StarterGui", "StarterPack", "StarterPlayer", "Lighting", "SoundService", "Teams" }
local PROPS = { "Anchored", "CanCollide", "Transparency", "Size", "Position", "Orientation", "Color", "Material",
	"Shape", "Text", "TextColor3", "TextSize", "Font", "BackgroundColor3", "BackgroundTransparency", "Image",
	"Visible", "AnchorPoint", "ZIndex", "LayoutOrder", "Enabled", "Disabled", "RunContext", "SoundId", "Volume",
	"Looped", "Value", "MeshId", "TextureID", "Texture", "Brightness", "Range", "Health", "MaxHealth",
	"WalkSpeed", "PrimaryPart", "ResetOnSpawn" }
local MAX_CHILDREN = 50   -- children shown per object, so one huge folder can't flood the answer

local function say(text) print("RoCaptain: " .. text) end

-- The id the app's pairing question shows. It is made once and kept in the plugin's settings,
-- so the user allows this Studio once and it is recognised in every later session.
local client = plugin:GetSetting("RoCaptainClient")
if type(client) ~= "string" or not client:match("^%w+$") or #client < 16 then
	client = (HttpService:GenerateGUID(false):gsub("%-", ""))
	plugin:SetSetting("RoCaptainClient", client)
end

-- ---------- finding things in the place ----------

local containerSet = {}
for _, name in ipairs(CONTAINERS) do containerSet[name] = true end

-- The game itself shows only the containers a game is made of, not Studio's internal services.
local function kids(inst)
	local list = inst:GetChildren()
	if inst ~= game then return list end
	local out = {}
	for _, c in ipairs(list) do if containerSet[c.Name] then out[#out + 1] = c end end
	return out
end

-- An object's name as a path segment: Part, or Part[2] for the second child of that name.
local function segment(inst)
	local parent, n = inst.Parent, 0
	if not parent then return inst.Name end
	for _, c in ipairs(parent:GetChildren()) do
		if c.Name == inst.Name then n = n + 1 end
		if c == inst then break end
	end
	return n > 1 and inst.Name .. "[" .. n .. "]" or inst.Name
end

local function pathOf(inst)
	local parts = {}
	while inst and inst ~= game do
		table.insert(parts, 1, segment(inst))
		inst = inst.Parent
	end
	return #parts > 0 and table.concat(parts, "/") or "game"
end

local function names(list)
	local out = {}
	for i, c in ipairs(list) do
		if i > 20 then out[#out + 1] = "..." break end
		out[#out + 1] = segment(c)
	end
	return #out > 0 and table.concat(out, ", ") or "nothing"
end

-- Turns a path such as Workspace/Folder/Part[2] into the object, or fails saying what is there.
local function find(path)
	path = tostring(path or "")
	if path == "" or path == "game" then return game end
	path = path:gsub("^game/", "")
	local node = game
	for seg in path:gmatch("[^/]+") do
		local name, want = seg:match("^(.*)%[(%d+)%]$")
		name, want = name or seg, tonumber(want) or 1
		local hit, seen = nil, 0
		for _, c in ipairs(kids(node)) do
			if c.Name == name then
				seen = seen + 1
				if seen == want then hit = c break end
			end
		end
		if not hit then
			local where = pathOf(node)
			if seen > 0 then
				error("Couldn't find " .. path .. ": " .. where .. " has only " .. seen .. " called \"" .. name .. "\".", 0)
			end
			error("Couldn't find " .. path .. ": there is no \"" .. name .. "\" in " .. where .. ". It has: " .. names(kids(node)) .. ".", 0)
		end
		node = hit
	end
	return node
end

local function show(v)
	if typeof(v) == "Instance" then return pathOf(v) end
	if type(v) == "string" then return "\"" .. (#v > 200 and v:sub(1, 200) .. "..." or v) .. "\"" end
	return tostring(v)
end

local function clamp(n, lo, hi, default)
	n = tonumber(n)
	if not n or n <= 0 then return default end
	return math.max(lo, math.min(hi, math.floor(n)))
end

-- ---------- the orders ----------

local ops = {}

function ops.tree(args)
	local root = find(args.path)
	local depth = clamp(args.depth, 1, 5, 2)
	local lines = { pathOf(root) .. (root ~= game and " (" .. root.ClassName .. ")" or "") }
	local function walk(inst, level)
		local list = kids(inst)
		for i, c in ipairs(list) do
			if i > MAX_CHILDREN then
				lines[#lines + 1] = string.rep("  ", level) .. "... " .. (#list - MAX_CHILDREN) .. " more"
				break
			end
			local inside = #c:GetChildren()
			local more = (level >= depth and inside > 0) and ", " .. inside .. " inside" or ""
			lines[#lines + 1] = string.rep("  ", level) .. segment(c) .. " (" .. c.ClassName .. more .. ")"
			if level < depth then walk(c, level + 1) end
		end
	end
	walk(root, 1)
	return table.concat(lines, "\n")
end

function ops.get(args)
	local inst = find(args.path)
	if inst == game then return ops.tree({ depth = 1 }) end
	local lines = { pathOf(inst), "Kind: " .. inst.ClassName }
	local props = {}
	for _, name in ipairs(PROPS) do
		local ok, v = pcall(function() return inst[name] end)
		if ok and v ~= nil then props[#props + 1] = "  " .. name .. " = " .. show(v) end
	end
	if inst:IsA("LuaSourceContainer") then
		-- A newline at the very end starts no line of its own.
		local _, n = inst.Source:gsub("\n$", ""):gsub("\n", "")
		props[#props + 1] = "  Source: " .. (n + 1) .. " lines (read it with read_script)"
	end
	if #props > 0 then lines[#lines + 1] = "Properties:" for _, p in ipairs(props) do lines[#lines + 1] = p end end
	local attrs = {}
	for k, v in pairs(inst:GetAttributes()) do attrs[#attrs + 1] = "  " .. k .. " = " .. show(v) end
	table.sort(attrs)
	if #attrs > 0 then lines[#lines + 1] = "Attributes:" for _, a in ipairs(attrs) do lines[#lines + 1] = a end end
	local list, shown = inst:GetChildren(), {}
	for i, c in ipairs(list) do
		if i > MAX_CHILDREN then shown[#shown + 1] = "... " .. (#list - MAX_CHILDREN) .. " more" break end
		shown[#shown + 1] = segment(c) .. " (" .. c.ClassName .. ")"
	end
	lines[#lines + 1] = "Children (" .. #list .. ")" .. (#list > 0 and ": " .. table.concat(shown, ", ") or "")
	return table.concat(lines, "\n")
end

function ops.read_script(args)
	local inst = find(args.path)
	if inst == game or not inst:IsA("LuaSourceContainer") then
		error(pathOf(inst) .. " is " .. (inst == game and "the whole game" or "a " .. inst.ClassName) .. ", not a script.", 0)
	end
	local source = inst.Source
	local _, n = source:gsub("\n$", ""):gsub("\n", "")
	return "-- " .. pathOf(inst) .. " (" .. inst.ClassName .. ", " .. (n + 1) .. " lines)\n" .. source
end

function ops.search(args)
	local query = args.query and args.query ~= "" and args.query:lower() or nil
	local class = args.class and args.class ~= "" and args.class or nil
	if not query and not class then error("Give a query (part of a name), a class, or both.", 0) end
	local root = find(args.path)
	local hits, total = {}, 0
	local function visit(inst)
		for _, c in ipairs(kids(inst)) do
			if (not query or c.Name:lower():find(query, 1, true)) and (not class or c:IsA(class)) then
				total = total + 1
				if #hits < 60 then hits[#hits + 1] = pathOf(c) .. " (" .. c.ClassName .. ")" end
			end
			visit(c)
		end
	end
	visit(root)
	local what = (query and "\"" .. args.query .. "\"" or "") .. (query and class and " " or "") .. (class and class .. " objects" or "")
	if total == 0 then return "Nothing matches " .. what .. " in " .. pathOf(root) .. "." end
	return "Found " .. total .. " for " .. what .. (total > 60 and " (the first 60)" or "") .. ":\n" .. table.concat(hits, "\n")
end

function ops.selection()
	local list = Selection:Get()
	if #list == 0 then return "Nothing is selected in Roblox Studio." end
	local lines = { #list .. " selected:" }
	for _, inst in ipairs(list) do lines[#lines + 1] = pathOf(inst) .. " (" .. inst.ClassName .. ")" end
	return table.concat(lines, "\n")
end

-- Roblox's own sound library, which any game may use for free.
function ops.find_sounds(args)
	local count = clamp(args.count, 1, 25, 12)
	local params = Instance.new("AudioSearchParams")
	params.SearchKeyword = tostring(args.query or "")
	params.AudioSubType = args.kind == "music" and Enum.AudioSubType.Music or Enum.AudioSubType.SoundEffect
	local min, max = tonumber(args.min_seconds), tonumber(args.max_seconds)
	if min and min > 0 then params.MinDuration = min end
	if max and max > 0 then params.MaxDuration = max end
	local pages = AssetService:SearchAudioAsync(params)
	local lines = {}
	while true do
		for _, a in ipairs(pages:GetCurrentPage()) do
			if #lines < count then
				local tags = a.Tags and #a.Tags > 0 and ", tags: " .. table.concat(a.Tags, ", ") or ""
				lines[#lines + 1] = "rbxassetid://" .. tostring(a.Id) .. "  \"" .. tostring(a.Title) .. "\" ("
					.. tostring(a.Duration) .. " s, by " .. tostring(a.Artist) .. tags .. ")"
			end
		end
		if #lines >= count or pages.IsFinished then break end
		pages:AdvanceToNextPageAsync()
	end
	if #lines == 0 then return "No sounds in Roblox's library match \"" .. params.SearchKeyword .. "\" with those limits. Try fewer or other words." end
	return "Sounds for \"" .. params.SearchKeyword .. "\":\n" .. table.concat(lines, "\n")
end

-- The app sends the picture as top-down RGBA pixels in base64; it becomes an image asset on the
-- account of the user signed in to Studio.
function ops.upload_image(args)
	local w, h = tonumber(args.width), tonumber(args.height)
	local name = tostring(args.name or "RoCaptain picture")
	local pixels = game:GetService("EncodingService"):Base64Decode(buffer.fromstring(args.pixels))
	local image = AssetService:CreateEditableImage({ Size = Vector2.new(w, h) })
	image:WritePixelsBuffer(Vector2.new(0, 0), Vector2.new(w, h), pixels)
	local result, id = AssetService:CreateAssetAsync(image, Enum.AssetType.Image, {
		Name = name, Description = "Uploaded by RoCaptain",
		CreatorId = game:GetService("StudioService"):GetUserId(), CreatorType = Enum.AssetCreatorType.User })
	image:Destroy()
	if result ~= Enum.CreateAssetResult.Success then
		error("Roblox didn't take the upload (" .. tostring(result) .. "): " .. tostring(id), 0)
	end
	return "Uploaded \"" .. name .. "\" (" .. w .. "x" .. h .. ") as rbxassetid://" .. tostring(id)
		.. ". Use it as an Image, e.g. ImageLabel.Image = \"rbxassetid://" .. tostring(id) .. "\"."
end

-- ---------- talking to the app ----------

local generation = 0   -- bumped on every connect and disconnect, so older loops stop on their own
local running = false  -- from Connect until the user disconnects or the app can't be reached
local link             -- { port, token } while connected
local button

local function request(method, port, path, body)
	local ok, res = pcall(function()
		return HttpService:RequestAsync({
			Url = "http://localhost:" .. port .. path, Method = method,
			Headers = body and { ["Content-Type"] = "application/json" } or nil,
			Body = body and HttpService:JSONEncode(body) or nil,
		})
	end)
	if ok then return res end
end

local function query(l) return "?token=" .. l.token .. "&client=" .. client end

local function decode(res)
	if not res or res.StatusCode ~= 200 then return nil end
	local ok, v = pcall(function() return HttpService:JSONDecode(res.Body) end)
	return ok and type(v) == "table" and v or nil
end

-- Asks every port until one app says ok. Returns the link, or nil when refused or when no app
-- answers at all; "pending" means the app is asking the user, so ask again shortly.
local function hello(gen)
	local placeId = tonumber(game.PlaceId) or 0
	local told = false
	while gen == generation do
		local denied, pending = false, false
		for port = FIRST_PORT, FIRST_PORT + PORT_COUNT - 1 do
			local reply = decode(request("POST", port, "/plugin/hello",
				{ client = client, place = game.Name, placeId = placeId > 0 and string.format("%d", placeId) or nil }))
			local status = reply and reply.status
			if status == "ok" and type(reply.token) == "string" then return { port = port, token = reply.token } end
			if status == "denied" then denied = true elseif status == "pending" then pending = true end
		end
		if gen ~= generation then return nil end
		if denied then say("the app refused this plugin (denied). Press the button to ask again.") return nil end
		if not pending then say("couldn't reach the RoCaptain app. Start it, then press the button again.") return nil end
		if not told then
			say("pending: allow this Studio in the RoCaptain app. Check that it shows the id " .. client .. ".")
			told = true
		end
		task.wait(2)
	end
end

local function carryOut(order, l)
	local op, args = order.op, type(order.args) == "table" and order.args or {}
	local ok, out
	if ops[op] then
		ok, out = pcall(ops[op], args)
	else
		ok, out = false, "This RoCaptain plugin can't do \"" .. tostring(op) .. "\". Update the plugin from RoCaptain's settings."
	end
	say((ok and "did " or "failed ") .. tostring(op))
	local body = { id = order.id, ok = ok }
	if ok then body.result = tostring(out) else body.error = tostring(out) end
	request("POST", l.port, "/plugin/result" .. query(l), body)
end

local function connect()
	generation = generation + 1
	local gen = generation
	running = true
	button:SetActive(true)
	task.spawn(function()
		while gen == generation do
			local l = hello(gen)
			if not l then break end
			link = l
			say("connected to RoCaptain on port " .. l.port .. " (" .. game.Name .. ").")
			-- The long poll: the app holds each request for up to 20 s until it has an order.
			while gen == generation do
				local res = request("GET", l.port, "/plugin/poll" .. query(l))
				if gen ~= generation then break end
				if res and res.StatusCode == 200 then
					local order = decode(res)
					if order then task.spawn(carryOut, order, l) end
				elseif not res or res.StatusCode ~= 204 then
					-- 401 or 409: the app restarted or forgot this plugin. Say hello again.
					break
				end
			end
			if link == l then link = nil end
			if gen == generation then say("lost the connection; saying hello again.") end
		end
		if gen == generation then running = false button:SetActive(false) end
	end)
end

local function disconnect()
	generation = generation + 1
	running = false
	local l = link
	link = nil
	button:SetActive(false)
	if l then request("POST", l.port, "/plugin/bye" .. query(l), {}) say("disconnected.") end
end

local toolbar = plugin:CreateToolbar("RoCaptain")
button = toolbar:CreateButton("RoCaptain", "Connect this place to the RoCaptain app (plugin id " .. client .. ")", "", "Connect")
button.Click:Connect(function() if running then disconnect() else connect() end end)
plugin.Unloading:Connect(disconnect)
