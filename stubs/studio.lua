-- Stand-in for Roblox Studio, run with Debian's lua5.1, lua-cjson and lua-socket:
--     lua5.1 stubs/studio.lua [PLACE.json]
-- It opens a place from stubs/place.json, loads the RoCaptain plugin the app installed in
-- $HOME/.local/share/Roblox/Plugins as Studio would, and presses its button. It offers only the
-- parts of Roblox's API that the plugin uses. Type "click" and Enter to press the button again,
-- or "unload" to unload the plugin (it says bye) and quit. Everything it does is printed.
io.stdout:setvbuf("line")
local cjson = require "cjson"
local socket = require "socket"

local here = (arg[0]:match("^(.*)/[^/]*$") or ".") .. "/"
local roblox = os.getenv("HOME") .. "/.local/share/Roblox/"
local function readJson(path)
	local f = io.open(path, "rb")
	if not f then return nil end
	local text = f:read("*a")
	f:close()
	return cjson.decode(text)
end
local function say(text) print("studio: " .. text) end

-- ---------- a small scheduler for task.wait and task.spawn ----------

local now = socket.gettime
math.randomseed(math.floor(now() * 1000) % 1000000007)
local sleeping = {}
local outer = setmetatable({}, { __mode = "k" })   -- a pcall's coroutine -> the coroutine that called it
local kinds = setmetatable({}, { __mode = "k" })   -- what typeof says for the stand-in's own values

local function pack(...) return { n = select("#", ...), ... } end
local function resume(co, ...)
	local ok, err = coroutine.resume(co, ...)
	if not ok then print("plugin error: " .. tostring(err)) end
end

task = {
	spawn = function(f, ...)
		local co = coroutine.create(f)
		resume(co, ...)
		return co
	end,
	wait = function(seconds)
		local co = coroutine.running()
		while outer[co] do co = outer[co] end
		sleeping[#sleeping + 1] = { co = co, at = now() + (seconds or 0) }
		coroutine.yield()
		return seconds or 0
	end,
}

-- Luau's pcall lets the function inside it yield; Lua 5.1's does not, so the plugin gets this one.
local function ypcall(f, ...)
	local co = coroutine.create(f)
	outer[co] = coroutine.running()
	local res = pack(coroutine.resume(co, ...))
	while coroutine.status(co) == "suspended" do res = pack(coroutine.resume(co, coroutine.yield())) end
	return unpack(res, 1, res.n)
end

local function signal()
	return { Connect = function(self, f) self[#self + 1] = f end }
end
local function fire(sig)
	local threads = {}
	for _, f in ipairs(sig) do threads[#threads + 1] = task.spawn(f) end
	return threads
end

-- ---------- Enum, Vector2, buffer, typeof ----------

Enum = setmetatable({}, { __index = function(enum, typeName)
	local items = setmetatable({}, { __index = function(items, name)
		local item = setmetatable({ Name = name }, { __tostring = function() return "Enum." .. typeName .. "." .. name end })
		kinds[item] = "EnumItem"
		rawset(items, name, item)
		return item
	end })
	rawset(enum, typeName, items)
	return items
end })

Vector2 = { new = function(x, y) return { X = x, Y = y } end }
buffer = { fromstring = function(s) local b = { data = s } kinds[b] = "buffer" return b end }

-- ---------- instances ----------

local INHERITS = {
	Workspace = "Model", Model = "PVInstance", Part = "BasePart", SpawnLocation = "Part", MeshPart = "BasePart",
	BasePart = "PVInstance", PVInstance = "Instance", Script = "BaseScript", LocalScript = "Script",
	BaseScript = "LuaSourceContainer", ModuleScript = "LuaSourceContainer", LuaSourceContainer = "Instance",
	ScreenGui = "LayerCollector", LayerCollector = "GuiBase2d", Frame = "GuiObject", TextLabel = "GuiObject",
	ImageLabel = "GuiObject", TextButton = "GuiButton", GuiButton = "GuiObject", GuiObject = "GuiBase2d",
	GuiBase2d = "Instance",
}
local methods = {}
local meta = {}
function meta.__index(self, key)
	if methods[key] then return methods[key] end
	local v = self.props[key]
	if v ~= nil or key == "Parent" then return v end
	error(tostring(key) .. " is not a valid member of " .. self.props.ClassName .. " \"" .. self.props.Name .. "\"", 2)
end
function meta.__newindex(self, key, v)
	if key == "Parent" then
		local old = self.props.Parent
		if old then for i, c in ipairs(old.children) do if c == self then table.remove(old.children, i) break end end end
		if v then table.insert(v.children, self) end
	end
	self.props[key] = v
end
meta.__tostring = function(self) return self.props.Name end

Instance = { new = function(class)
	return setmetatable({ props = { ClassName = class, Name = class }, children = {}, attrs = {} }, meta)
end }

function methods.GetChildren(self) local t = {} for i, c in ipairs(self.children) do t[i] = c end return t end
function methods.GetAttributes(self) local t = {} for k, v in pairs(self.attrs) do t[k] = v end return t end
function methods.IsA(self, class)
	local c = self.props.ClassName
	while c do
		if c == class then return true end
		c = INHERITS[c] or (c ~= "Instance" and "Instance" or nil)
	end
	return false
end

function typeof(v) return getmetatable(v) == meta and "Instance" or kinds[v] or type(v) end

-- ---------- the place ----------

local placeFile = arg[1] or here .. "place.json"
local place = assert(readJson(placeFile), "can't read " .. placeFile)
local selected = {}

-- "Enum.Material.Plastic" becomes that enum item, [1, 2, 3] a value that prints as "1, 2, 3".
local function value(v)
	if type(v) == "string" and v:match("^Enum%.") then
		local t, name = v:match("^Enum%.(%w+)%.(%w+)$")
		return Enum[t][name]
	end
	if type(v) == "table" then return setmetatable(v, { __tostring = function(t) return table.concat(t, ", ") end }) end
	return v
end

local function build(node, parent)
	local inst = Instance.new(node.ClassName)
	inst.Name = node.Name or node.ClassName
	for k, v in pairs(node.Properties or {}) do inst.props[k] = value(v) end
	for k, v in pairs(node.Attributes or {}) do inst.attrs[k] = value(v) end
	if node.Source then inst.props.Source = node.Source end
	if node.Selected then selected[#selected + 1] = inst end
	for _, child in ipairs(node.Children or {}) do build(child, inst) end
	inst.Parent = parent
	return inst
end
game = build({ ClassName = "DataModel", Name = place.Name, Children = place.Children })
game.props.PlaceId = place.PlaceId or 0
say("opened the place \"" .. game.Name .. "\" from " .. placeFile)

-- ---------- services ----------

local services = {}

-- HttpService:RequestAsync over a plain socket. It waits with task.wait, so a long poll doesn't
-- stop the rest of Studio.
local function receive(c, pattern)
	local got = ""
	while true do
		local data, err, part = c:receive(pattern, got)
		if data then return data end
		if err ~= "timeout" then error("HttpError: " .. err, 0) end
		got = part
		task.wait(0.01)
	end
end

services.HttpService = {
	RequestAsync = function(self, o)
		local host, port, path = o.Url:match("^http://([^:/]+):(%d+)(/.*)$")
		local c = socket.tcp()
		c:settimeout(5)
		local ok, err = c:connect(host, tonumber(port))
		if not ok then c:close() error("HttpError: ConnectFail (" .. tostring(err) .. ")", 0) end
		c:settimeout(0)
		local body = o.Body or ""
		local lines = { o.Method .. " " .. path .. " HTTP/1.1", "Host: " .. host .. ":" .. port,
			"Connection: close", "Content-Length: " .. #body }
		for k, v in pairs(o.Headers or {}) do lines[#lines + 1] = k .. ": " .. v end
		local data, sent = table.concat(lines, "\r\n") .. "\r\n\r\n" .. body, 0
		while sent < #data do
			local last, err2, part = c:send(data, sent + 1)
			if not last and err2 ~= "timeout" then c:close() error("HttpError: " .. err2, 0) end
			sent = last or part
			if sent < #data then task.wait(0.01) end
		end
		local status = tonumber(receive(c, "*l"):match("^HTTP/%S+%s+(%d+)"))
		local length
		while true do
			local line = receive(c, "*l")
			if line == "" then break end
			local k, v = line:match("^(.-):%s*(.*)$")
			if k and k:lower() == "content-length" then length = tonumber(v) end
		end
		local text = length == 0 and "" or receive(c, length or "*a")
		c:close()
		return { Success = status >= 200 and status < 300, StatusCode = status, Body = text }
	end,
	JSONEncode = function(self, v) return cjson.encode(v) end,
	JSONDecode = function(self, s) return cjson.decode(s) end,
	GenerateGUID = function(self, braces)
		local id = ("xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx"):gsub("[xy]", function(c)
			return string.format("%X", c == "x" and math.random(0, 15) or math.random(8, 11))
		end)
		return braces and "{" .. id .. "}" or id
	end,
}

services.Selection = { Get = function(self) local t = {} for i, s in ipairs(selected) do t[i] = s end return t end }
services.StudioService = { GetUserId = function(self) return place.UserId or 1 end }

local B64 = {}
for i = 1, 64 do B64[("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"):byte(i)] = i - 1 end
services.EncodingService = { Base64Decode = function(self, b)
	local s, out = b.data:gsub("[^%w%+/]", ""), {}
	for i = 1, #s, 4 do
		local a, b2, c, d = s:byte(i, i + 3)
		local n = B64[a] * 262144 + B64[b2] * 4096 + (B64[c] or 0) * 64 + (B64[d] or 0)
		local x, y, z = math.floor(n / 65536), math.floor(n / 256) % 256, n % 256
		out[#out + 1] = d and string.char(x, y, z) or c and string.char(x, y) or string.char(x)
	end
	return buffer.fromstring(table.concat(out))
end }

-- Roblox's sound library: the catalog in stubs/sounds.json, searched by words, kind and length.
local sounds = assert(readJson(here .. "sounds.json"), "can't read stubs/sounds.json")
local PAGE = 10
local nextAsset = 7000000000 + os.time() % 100000 * 1000

services.AssetService = {
	SearchAudioAsync = function(self, params)
		local p = params.props
		local music = p.AudioSubType == Enum.AudioSubType.Music
		local found = {}
		for _, s in ipairs(sounds) do
			local text = (s.Title .. " " .. table.concat(s.Tags, " ")):lower()
			local fits = (s.Kind == "music") == music and s.Duration >= (p.MinDuration or 0) and s.Duration <= (p.MaxDuration or math.huge)
			for word in (p.SearchKeyword or ""):lower():gmatch("%S+") do
				if not text:find(word, 1, true) then fits = false end
			end
			if fits then found[#found + 1] = { Id = s.Id, Title = s.Title, Artist = s.Artist, Duration = s.Duration, Tags = s.Tags } end
		end
		say("searched the sound library for \"" .. tostring(p.SearchKeyword) .. "\": " .. #found .. " found")
		local pages = { page = 1, IsFinished = #found <= PAGE }
		function pages:GetCurrentPage()
			local t = {}
			for i = (self.page - 1) * PAGE + 1, math.min(#found, self.page * PAGE) do t[#t + 1] = found[i] end
			return t
		end
		function pages:AdvanceToNextPageAsync()
			self.page = self.page + 1
			self.IsFinished = self.page * PAGE >= #found
		end
		return pages
	end,
	CreateEditableImage = function(self, options)
		local image = { Size = options.Size }
		function image:WritePixelsBuffer(at, size, b)
			local want = size.X * size.Y * 4
			if #b.data ~= want then
				error("WritePixelsBuffer: the buffer has " .. #b.data .. " bytes, but " .. size.X .. "x" .. size.Y .. " needs " .. want, 0)
			end
			self.pixels = b.data
		end
		function image:Destroy() end
		return image
	end,
	CreateAssetAsync = function(self, object, assetType, params)
		if assetType ~= Enum.AssetType.Image or not object.pixels then return Enum.CreateAssetResult.UploadFailed, "nothing to upload" end
		nextAsset = nextAsset + 1
		local r, g, b, a = object.pixels:byte(1, 4)
		say(string.format("uploaded the image \"%s\" (%dx%d, first pixel %d,%d,%d,%d) for user %s as asset %d",
			params.Name, object.Size.X, object.Size.Y, r, g, b, a, tostring(params.CreatorId), nextAsset))
		return Enum.CreateAssetResult.Success, nextAsset
	end,
}

function methods.GetService(self, name)
	for _, c in ipairs(self.children) do if c.props.ClassName == name then return c end end
	return services[name] or error(tostring(name) .. " is not a valid service name", 2)
end

-- ---------- the plugin ----------

local settingsFile = roblox .. "PluginSettings.json"
local settings = readJson(settingsFile) or {}
local buttons = {}

plugin = {
	Unloading = signal(),
	GetSetting = function(self, key) return settings[key] end,
	SetSetting = function(self, key, v)
		settings[key] = v
		local f = assert(io.open(settingsFile, "wb"))
		f:write(cjson.encode(settings))
		f:close()
	end,
	CreateToolbar = function(self, name)
		return { CreateButton = function(self, id, tip, icon, text)
			local b = { Click = signal(), SetActive = function(b, on) say("the button is " .. (on and "on" or "off")) end }
			buttons[#buttons + 1] = b
			say("toolbar " .. name .. " has the button \"" .. text .. "\": " .. tip)
			return b
		end }
	end,
}

local pluginFile = roblox .. "Plugins/RoCaptainPlugin.lua"
local chunk = assert(loadfile(pluginFile))
say("loaded " .. pluginFile)
setfenv(chunk, setmetatable({ pcall = ypcall }, { __index = _G }))
task.spawn(chunk)
local function press()
	say("pressed the button")
	fire(buttons[1].Click)
end
press()

-- ---------- run until unloaded ----------

local stdin = { getfd = function() return 0 end, dirty = function() return false end }
local reading, unloading, deadline = true, nil, nil
while true do
	local due, t = {}, now()
	for i = #sleeping, 1, -1 do
		if sleeping[i].at <= t then table.insert(due, 1, table.remove(sleeping, i)) end
	end
	for _, s in ipairs(due) do resume(s.co) end
	if unloading then
		local busy = false
		for _, co in ipairs(unloading) do if coroutine.status(co) ~= "dead" then busy = true end end
		if not busy or now() > deadline then say("closed") os.exit(0) end
	end
	if reading and #socket.select({ stdin }, nil, 0.01) > 0 then
		local line = io.stdin:read("*l")
		if not line then reading = false
		elseif line == "click" then press()
		elseif line == "unload" then
			say("unloading the plugin")
			unloading, deadline = fire(plugin.Unloading), now() + 5
		end
	elseif not reading then
		socket.sleep(0.01)
	end
end
