#!/usr/bin/env python3
"""Stand-in for the game's server and pages, used only to run and try the bot locally.

The real browser game and its servers cannot be had here. This plain server (Python 3, standard
library only) serves a login page, a game page with the globals the bot's scripts read, and answers
the game requests the bot sends, from a small world loaded from world.json beside it. State is kept
in memory; nothing is written back to the file. It listens on 127.0.0.1 only.

    python3 stubs/game/server.py [--port 8765] [--world stubs/game/world.json]
    GREPOBOT_GAME_URL=http://127.0.0.1:8765      (login tester / secret, world en1; the players
                                                  conquered and deleted, password secret, show those cases)

URLs
    GET  /                       login page: #app, the three login ids, `Login.worlds` ([] until login).
                                 Wrong credentials add `<section class="errorMessage__stub">`; a good
                                 login sets the session cookie `sid`, fills `Login.worlds` and adds
                                 #worlds (links to the game page).
    POST /login                  {"identifier", "password"} (JSON) -> {"worlds": [...]} or {"error"}.
    GET  /game?world=en1         game page of that world (needs the session; else back to /). A player
                                 marked "deleted" in world.json is sent back to / as well.
    GET  /game/page_state        the player's current state as the game page reads it (see Page).
    POST /game/{controller}?action={action}&town_id={id}&h={csrfToken}
                                 game request. Parameters: a JSON object in the form field `json`
                                 (POST, application/x-www-form-urlencoded). A missing session
                                 or a wrong `h` answers 403 {"error"}.

Login.worlds entries (WorldParser): id ("en1" = server + number), name, description, best,
is_world_masters, type, started_at, ended_at (null), logged_in_at, playing_on, game_config
{key: {"value": ...}}: conquest_time_hours, game_speed, unit_speed, endgame_world_speed,
alliance_limit, new_players_protection_days, morale_activated, starting_towns, night_bonus.

Page (the game page defines these; `invokeCSharpAction` comes from the embedding browser)
    Game        {player_id, player_name, world_id, csrfToken, townId (current town), world_start (unix)}
    ITowns      getTowns() -> {id: town}, getTown(id), getCurrentTown().
                town: id, name, getIslandCoordinateX(), getIslandCoordinateY(),
                researches().attributes {id, <research>: bool}, resources() {wood, stone, iron,
                storage, population (free)}, getProduction() {wood, stone, iron per hour},
                getEspionageStorage() (silver in the hide), god() ("zeus" or null),
                buildingOrders().models[].attributes = a BuildingOrder (below).
    MM          getModels().BuildingBuildData[townId].attributes = a BuildingBuildData (below).
    WMap        removeFarmTownLootCooldownIconAndRefreshLootTimers() (redraws the page).
    HumanMessage success(text), error(text): shows a message on the page.
    jQuery      jQuery.each(arrayOrObject, fn(keyOrIndex, value)); returning false stops.
ITowns.getTowns/getTown/getCurrentTown and MM.getModels read /game/page_state synchronously, so every
script sees the server's current state.

Reply envelope: every game request answers {"json": body}. A failed action's body is {"error": text};
a done action's body has "success": text. Model fragments ride in body.notifications[], each
{"param_str": "<JSON text of {ModelName: {...}}>"}. Times are unix seconds.

Records (keys as the parsers read them)
    Units            {id, home_town_id, current_town_id, <UnitType name>: count}; names: Sword, Slinger,
                     Archer, Hoplite, Rider, Chariot, Catapult, Big_Transporter, Bireme, Attack_ship,
                     Demolition_ship, Small_Transporter, Trireme, Colonize_Ship, Sea_Monster, Manticore
    PlayerHeroes     {id, type ("orpheus", ...), name, level, home_town_id (null = none), cured_at,
                     town_arrival_at}
    FarmTowns        {id, name, number_on_island, resource_offer, resource_demand, island_id, island_x,
                     island_y}
    FarmTownPlayerRelations / FarmTownPlayerRelation
                     {id, farm_town_id, relation_status (0 locked, 1 owned), expansion_stage,
                     trade_ratio, expansion_at (0 = none), upgrade_cost (battle points to unlock or to
                     reach the next stage; null at the top stage), upgrade_time (seconds),
                     lootable_at, last_looted_at}
    BuildingOrder    {id, town_id, building_type ("main", ...), tear_down (bool), created_at,
                     to_be_completed_at}
    BuildingBuildData
                     {id (town id), is_building_order_queue_full, max_orders, building_data:
                     {<building>: {level, next_level, max_level, has_max_level, special, can_upgrade,
                     can_tear_down, enough_resources, enough_storage, enough_population,
                     resources_for {wood, stone, iron}, pop (population the next level takes),
                     pop_tear_down (population a tear-down frees), build_time, tear_down_time
                     (seconds), missing_dependencies {<building>: level}}}}. Levels are current; the
                     "next" values count the queued orders.
    models: PlayerLedger {id, gold}; PlayerKillpoints {id, att, def, used} (battle points =
            att + def - used); PremiumFeatures {id, curator, trader, priest, commander, captain}
            (expiry, null = none); PlayerGods {id, fury, max_favor, max_fury, production_overview
            {<god>: {current, production}}}

Controllers and actions (params -> reply body)
  frontend_bridge
    refetch       {collections: [names], models: [names]} (or objects keyed by name)
                  -> {collections: {Name: {data: [{d: record}]}}, models: {Name: {data: record}}}
    execute       {model_url: "FarmTownPlayerRelation/<id>", action_name, arguments}, town_id = a town
                  of the player on the village's island:
                  "unlock": locked -> owned at stage 1, costs upgrade_cost battle points.
                  "upgrade": owned, not expanding, below stage 6: costs upgrade_cost battle points,
                  expansion_at = now + upgrade_time, then the stage rises.
                  "claim" {option: 1-4}: owned and lootable -> the loot goes to town_id.
                  -> {success, notifications: [FarmTownPlayerRelation, PlayerKillpoints], claimed
                  (claim only: loot per resource)}
  building_main   (town_id)
    build         {building_id} -> {success, notifications: [BuildingOrder]}. Needs a free queue
                  slot (2, or 7 with the curator), dependencies, next level <= max, resources (taken
                  now) and population. The order starts when the last queued one ends.
    tear_down     {building_id} -> {success, notifications: [BuildingOrder]}; nothing is refunded.
    complete_for_free {order_id} -> {success, order_id, town_id}: only the running (first) order,
                  only while 0 < seconds left <= 300; it finishes now and later orders move up.
  farm_town_overviews   (captain needed except for get_farm_towns_for_town)
    index         -> {towns: [{id, name, island_x, island_y, resources {wood, stone, iron},
                  storage_volume, free_population}]}
    get_farm_towns_for_town (town_id) -> {farm_town_list: [{id, name, relation_id, rel, stage, loot
                  (lootable_at), last_looted_at, expansion_at, resource_offer, resource_demand}]
                  (villages on the town's island, owned first, by loot time), claim_resource_values
                  [4 ints: loot per resource now for options 1-4]}
    get_farm_towns_from_multiple_towns {town_ids (default all)} -> {towns_data: {"<town id>":
                  {loads_data: {"<option seconds>": loot per resource now, ... 4 options}}}}
    claim_loads_multiple {town_ids, option 1-4} -> {success, towns: [{id, wood, stone, iron,
                  storage_volume, free_population, booty_researched, diplomacy_researched,
                  pottery_researched, plow_researched, claimed}], notifications:
                  [FarmTownPlayerRelation...]}; error when no village was ready.
  map_data
    get_chunks    {chunks (ignored)} -> {islands: [{id, x, y, sea_id, type, is_rock, res_rare,
                  res_plenty}]}
  town_overviews  (curator needed)
    culture_overview -> {culture_level, culture_points, culture_points_next_level, celebrations:
                  [{town_id, celebration_type, finished_at}], towns: [{id, name, startable: [types]}]}
    start_all_celebrations {celebration_type} -> {success, started_town_ids, notifications:
                  [PlayerKillpoints, PlayerLedger]}: starts it in every town that can start and pay.
  building_place  (town_id)
    culture       -> {town_id, culture_level, culture_points, culture_points_next_level,
                  celebrations: [{town_id, celebration_type, finished_at}] (this town), startable}
    start_celebration {celebration_type} -> {success, town_id, celebration_type, finished_at,
                  notifications: [PlayerKillpoints, PlayerLedger]}
  building_hide   (town_id)
    index         -> {town_id, level, stored, capacity (null = unlimited), iron}
    store_iron    {iron_to_store} -> {success, town_id, level, stored, capacity, iron}
  bandit_camp
    index         -> {stage (next to beat), completed, units_needed {<land unit>: count that
                  alone wins}, pending_reward, battle_points_today}
    attack        (town_id) {units: {<land unit>: count}} -> {success, won, stage,
                  battle_points_gained, notifications: [PlayerKillpoints]}
    claim_reward  (town_id for "collect") {mode: "collect" | "store"} -> {success, pending_reward
                  (null), stored_rewards, resources {wood, stone, iron} (null when stored)}

Rules (deterministic; speed = the world's game_speed)
    storage = 1000 + 1500 x storage level; production per hour = (10 + 20 x lumber/stoner/ironer
    level) x speed; population = 100 + 30 x farm level, less pop x level of each building (queued
    orders count) and the units' pop. Next level n costs base x n of each resource and takes
    base seconds x n / speed (bases in BUILDINGS below); a tear-down takes half the build time of the current level.
    Celebrations (party/games/triumph/theater) run for the world's celebration_seconds, give 1
    culture point; party costs 15000/18000/15000 and games 50 gold (academy >= 30), theater costs
    10000/12000/10000 (theater >= 1), triumph 300 battle points; one of a type per town at a time;
    culture level L needs 3 x L x L points. "startable" = not running and the building rule met.
    Villages: unlock costs 50 x (owned villages + 1); stage s -> s+1 costs 100 x s and takes
    300 x s / speed s (max stage 6). Loot per resource for options 1-4 is 15/40/100/160 x stage with
    cooldowns 300/1200/5400/14400 s; LootCaverns in the claiming town doubles both. A village
    looted by one town is on cooldown for all the player's towns.
    Hide: capacity 1000 x level, unlimited at level 10, none at 0; storing moves iron to the hide.
    Bandit camp: stages 1-100; stage s needs land-unit attack (UNITS below) >= 100 x s. A win clears it (no losses),
    gives 10 x s battle points (att) and a pending reward of 200 x s of each resource, to be
    collected into a town or stored before the next attack. A loss kills the units sent.
world.json gives times as seconds from the server's start (finishes_in, expansion_in, lootable_in,
cured_in, premium expiries; null = none); villages not listed for a player are locked.
"""
import argparse
import json
import math
import os
import secrets
import threading
import time
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

RES = ("wood", "stone", "iron")
# building: (wood, stone, iron, pop per level, seconds per level, max level, dependencies)
BUILDINGS = {
    "main": (40, 20, 30, 1, 30, 25, {}), "hide": (30, 60, 20, 1, 20, 10, {}),
    "lumber": (25, 15, 10, 1, 15, 40, {}), "stoner": (15, 25, 10, 1, 15, 40, {}),
    "ironer": (20, 15, 25, 1, 15, 40, {}), "farm": (20, 20, 10, 0, 20, 45, {}),
    "storage": (30, 40, 10, 0, 20, 35, {}), "barracks": (35, 20, 40, 1, 25, 30, {"main": 2}),
    "temple": (40, 50, 30, 1, 30, 30, {"main": 3}), "market": (30, 30, 20, 1, 25, 30, {"main": 3, "storage": 5}),
    "docks": (50, 20, 40, 1, 30, 30, {"lumber": 10, "ironer": 5}),
    "academy": (60, 40, 60, 1, 35, 36, {"main": 8, "farm": 6, "barracks": 5}),
    "wall": (10, 60, 30, 1, 25, 25, {"main": 5}), "place": (30, 30, 30, 0, 30, 1, {}),
}
SPECIAL = ("theater", "thermal", "tower", "statue", "library", "lighthouse", "oracle", "trade_office")
for _name in SPECIAL:
    BUILDINGS[_name] = (400, 400, 400, 60, 600, 1, {})
MIN_LEVEL = {"main": 1, "place": 1}
# unit: (attack, pop); naval units cannot attack the bandit camp
UNITS = {"Sword": (5, 1), "Slinger": (23, 1), "Archer": (8, 1), "Hoplite": (16, 1), "Rider": (60, 3),
         "Chariot": (56, 4), "Catapult": (100, 15), "Big_Transporter": (0, 7), "Bireme": (24, 8),
         "Attack_ship": (200, 10), "Demolition_ship": (20, 8), "Small_Transporter": (0, 5),
         "Trireme": (250, 16), "Colonize_Ship": (0, 170), "Sea_Monster": (1000, 50), "Manticore": (1010, 45)}
NAVAL = ("Big_Transporter", "Bireme", "Attack_ship", "Demolition_ship", "Small_Transporter", "Trireme",
         "Colonize_Ship", "Sea_Monster", "Manticore")
RESEARCHES = ("LootCaverns", "TradeAgreement", "DolabraPottery", "MasterColonists")
CELEBRATIONS = {"party": ({"wood": 15000, "stone": 18000, "iron": 15000}, 0, 0, ("academy", 30)),
                "games": ({}, 0, 50, ("academy", 30)),
                "triumph": ({}, 300, 0, None),
                "theater": ({"wood": 10000, "stone": 12000, "iron": 10000}, 0, 0, ("theater", 1))}
FARM_SECONDS = (300, 1200, 5400, 14400)
FARM_LOOT = (15, 40, 100, 160)
MAX_STAGE, FREE_SECONDS, BANDIT_STAGES = 6, 300, 100
ADVISERS = ("curator", "trader", "priest", "commander", "captain")


class GameError(Exception):
    pass


def note(name, record):
    return {"param_str": json.dumps({name: record})}


def day():
    return time.strftime("%Y-%m-%d")


class Game:
    """The world and its players, advanced to the current time before every read or action."""

    def __init__(self, data, now):
        self.lock = threading.Lock()
        self.now = now
        w = data["world"]
        self.world = dict(w, id=f"{w['server']}{w['number']}")
        self.speed = w["game_config"].get("game_speed", {}).get("value", 1)
        self.celebration_seconds = w["celebration_seconds"]
        self.started_at = now - int(w.get("started_days_ago", 0) * 86400)
        self.islands = {i["id"]: i for i in data["islands"]}
        self.farm_towns = {f["id"]: f for f in data["farm_towns"]}
        self.next_id = 1
        self.players, self.towns = {}, {}
        for p in data["players"]:
            self.add_player(p)

    def new_id(self):
        self.next_id += 1
        return self.next_id

    def add_player(self, p):
        now = self.now
        player = {
            "id": p["id"], "name": p["name"], "password": p["password"], "gold": p.get("gold", 0),
            "killpoints": dict({"att": 0, "def": 0, "used": 0}, **p.get("killpoints", {})),
            "premium": {k: (None if p.get("premium", {}).get(k) is None else now + p["premium"][k]) for k in ADVISERS},
            "gods": dict({"fury": 0, "max_favor": 500, "max_fury": 1000, "favor": {}}, **p.get("gods", {})),
            "culture": dict({"level": 1, "points": 0}, **p.get("culture", {})),
            "heroes": [], "celebrations": [], "towns": [], "relations": {}, "logged_in_at": None, "deleted": p.get("deleted", False),
            "bandit": {"stage": 1, "pending_reward": None, "stored_rewards": [], "day": day(), "bp_today": 0},
        }
        player["bandit"].update(p.get("bandit_camp", {}))
        for fid in self.farm_towns:
            v = p.get("villages", {}).get(str(fid), {})
            player["relations"][fid] = {
                "id": p["id"] * 1000 + fid, "farm_town_id": fid, "relation_status": v.get("status", 0),
                "expansion_stage": v.get("stage", 1 if v.get("status") else 0), "trade_ratio": 1.0,
                "expansion_at": now + v["expansion_in"] if v.get("expansion_in") else 0,
                "lootable_at": now + v.get("lootable_in", 0), "last_looted_at": v.get("last_looted_at", 0)}
        for t in p.get("towns", []):
            town = {"id": t["id"], "name": t["name"], "player_id": p["id"], "island_id": t["island_id"],
                    "god": t.get("god"), "res": {r: float(t["resources"].get(r, 0)) for r in RES},
                    "hide_stored": t.get("hide_stored", 0), "researches": set(t.get("researches", [])),
                    "buildings": {b: t["buildings"].get(b, MIN_LEVEL.get(b, 0)) for b in BUILDINGS},
                    "units": dict(t.get("units", {})), "orders": [], "last": now}
            end = now
            for o in t.get("orders", []):
                end = max(end, now + o["finishes_in"])
                town["orders"].append({"id": self.new_id(), "town_id": t["id"], "building_type": o["building"],
                                       "tear_down": o.get("tear_down", False), "created_at": now, "to_be_completed_at": end})
            self.towns[t["id"]] = town
            player["towns"].append(t["id"])
        for h in p.get("heroes", []):
            player["heroes"].append({"id": self.new_id(), "type": h["type"], "name": h.get("name", h["type"].title()),
                                     "level": h.get("level", 1), "home_town_id": h.get("home_town_id"),
                                     "cured_at": now + h["cured_in"] if h.get("cured_in") else 0,
                                     "town_arrival_at": 0})
        self.players[p["id"]] = player

    # ---- time ----------------------------------------------------------------------------------
    def tick(self):
        now = self.now = int(time.time())
        for t in self.towns.values():
            while t["orders"] and t["orders"][0]["to_be_completed_at"] <= now:
                o = t["orders"].pop(0)
                self.grow(t, o["to_be_completed_at"])
                t["buildings"][o["building_type"]] += -1 if o["tear_down"] else 1
            self.grow(t, now)
        for p in self.players.values():
            for rel in p["relations"].values():
                if rel["expansion_at"] and rel["expansion_at"] <= now:
                    rel["expansion_stage"] += 1
                    rel["expansion_at"] = 0
            p["celebrations"] = [c for c in p["celebrations"] if c["finished_at"] > now]
            if p["bandit"]["day"] != day():
                p["bandit"].update(day=day(), bp_today=0)

    def grow(self, t, until):
        dt = until - t["last"]
        if dt <= 0:
            return
        cap, prod = self.storage(t), self.production(t)
        for r in RES:
            if t["res"][r] < cap:
                t["res"][r] = min(cap, t["res"][r] + prod[r] * dt / 3600)
        t["last"] = until

    # ---- town values ---------------------------------------------------------------------------
    def storage(self, t):
        return 1000 + 1500 * t["buildings"]["storage"]

    def production(self, t):
        b = t["buildings"]
        return {r: (10 + 20 * b[k]) * self.speed for r, k in zip(RES, ("lumber", "stoner", "ironer"))}

    def effective(self, t, b):
        return t["buildings"][b] + sum(-1 if o["tear_down"] else 1 for o in t["orders"] if o["building_type"] == b)

    def free_population(self, t):
        used = sum(BUILDINGS[b][3] * self.effective(t, b) for b in BUILDINGS)
        used += sum(UNITS.get(u, (0, 1))[1] * n for u, n in t["units"].items())
        return 100 + 30 * t["buildings"]["farm"] - used

    def resources(self, t):
        return {r: int(t["res"][r]) for r in RES}

    def max_orders(self, t):
        return 7 if self.adviser(self.players[t["player_id"]], "curator") else 2

    def adviser(self, p, name):
        return (p["premium"].get(name) or 0) > self.now

    def hide(self, t):
        level = t["buildings"]["hide"]
        return {"town_id": t["id"], "level": level, "stored": t["hide_stored"],
                "capacity": None if level >= 10 else 1000 * level, "iron": int(t["res"]["iron"])}

    def building_data(self, t):
        free_pop, res, cap = self.free_population(t), self.resources(t), self.storage(t)
        data = {}
        for b, (wood, stone, iron, pop, secs, max_level, deps) in BUILDINGS.items():
            level, eff = t["buildings"][b], self.effective(t, b)
            cost = {"wood": wood * (eff + 1), "stone": stone * (eff + 1), "iron": iron * (eff + 1)}
            missing = {d: lv for d, lv in deps.items() if t["buildings"][d] < lv}
            data[b] = {
                "level": level, "next_level": eff + 1, "max_level": max_level, "has_max_level": eff >= max_level,
                "special": b in SPECIAL, "can_upgrade": not missing and eff < max_level,
                "can_tear_down": eff > MIN_LEVEL.get(b, 0), "enough_resources": all(res[r] >= cost[r] for r in RES),
                "enough_storage": all(cost[r] <= cap for r in RES), "enough_population": free_pop >= pop,
                "resources_for": cost, "pop": pop, "pop_tear_down": pop if eff > 0 else 0,
                "build_time": math.ceil(secs * (eff + 1) / self.speed),
                "tear_down_time": math.ceil(secs * max(eff, 1) / self.speed / 2), "missing_dependencies": missing}
        return {"id": t["id"], "is_building_order_queue_full": len(t["orders"]) >= self.max_orders(t),
                "max_orders": self.max_orders(t), "building_data": data}

    def town_record(self, t):
        isl = self.islands[t["island_id"]]
        return {"id": t["id"], "name": t["name"], "player_id": t["player_id"], "island_id": isl["id"],
                "island_x": isl["x"], "island_y": isl["y"], "sea_id": isl["sea_id"], "god": t["god"],
                "points": 10 * sum(t["buildings"].values())}

    def page_state(self, p):
        towns = []
        for tid in p["towns"]:
            t = self.towns[tid]
            rec = self.town_record(t)
            towns.append(dict(rec, researches={r: r in t["researches"] for r in RESEARCHES},
                              resources=dict(self.resources(t), storage=self.storage(t), population=self.free_population(t)),
                              production=self.production(t), espionage_storage=t["hide_stored"],
                              orders=[dict(o) for o in t["orders"]]))
        return {"now": self.now, "towns": towns, "building_data": {tid: self.building_data(self.towns[tid]) for tid in p["towns"]}}

    # ---- villages ------------------------------------------------------------------------------
    def relation(self, p, rel):
        r = dict(rel)
        if rel["relation_status"] == 0:
            owned = sum(1 for x in p["relations"].values() if x["relation_status"] == 1)
            r.update(upgrade_cost=50 * (owned + 1), upgrade_time=0)
        elif rel["expansion_stage"] < MAX_STAGE:
            s = rel["expansion_stage"]
            r.update(upgrade_cost=100 * s, upgrade_time=math.ceil(300 * s / self.speed))
        else:
            r.update(upgrade_cost=None, upgrade_time=None)
        return r

    def island_relations(self, p, t):
        return [r for r in p["relations"].values() if self.farm_towns[r["farm_town_id"]]["island_id"] == t["island_id"]]

    def loot(self, t, option, rels):
        factor = 2 if "LootCaverns" in t["researches"] else 1
        amount = sum(FARM_LOOT[option - 1] * factor * r["expansion_stage"] for r in rels
                     if r["relation_status"] == 1 and r["lootable_at"] <= self.now)
        return amount, FARM_SECONDS[option - 1] * factor

    def add_resources(self, t, amounts):
        cap = self.storage(t)
        for r in RES:
            t["res"][r] = min(cap, t["res"][r] + amounts.get(r, 0))

    def claim(self, t, option, rels):
        amount, seconds = self.loot(t, option, rels)
        claimed = [r for r in rels if r["relation_status"] == 1 and r["lootable_at"] <= self.now]
        for r in claimed:
            r.update(lootable_at=self.now + seconds, last_looted_at=self.now)
        self.add_resources(t, dict.fromkeys(RES, amount))
        return amount, claimed

    # ---- culture -------------------------------------------------------------------------------
    def culture(self, p):
        c = p["culture"]
        return {"culture_level": c["level"], "culture_points": c["points"], "culture_points_next_level": 3 * c["level"] ** 2}

    def running(self, p, t=None):
        return [{"town_id": c["town_id"], "celebration_type": c["celebration_type"], "finished_at": c["finished_at"]}
                for c in p["celebrations"] if t is None or c["town_id"] == t["id"]]

    def startable(self, p, t):
        busy = {c["celebration_type"] for c in p["celebrations"] if c["town_id"] == t["id"]}
        return [k for k, (_, _, _, need) in CELEBRATIONS.items()
                if k not in busy and (need is None or t["buildings"][need[0]] >= need[1])]

    def celebrate(self, p, t, kind):
        if kind not in CELEBRATIONS:
            raise GameError(f"Unknown celebration type '{kind}'")
        if kind not in self.startable(p, t):
            raise GameError(f"{kind} cannot be started in {t['name']}")
        cost, bp, gold, _ = CELEBRATIONS[kind]
        res = self.resources(t)
        if any(res[r] < n for r, n in cost.items()):
            raise GameError("Not enough resources")
        if self.battle_points(p) < bp:
            raise GameError("Not enough battle points")
        if p["gold"] < gold:
            raise GameError("Not enough gold")
        for r, n in cost.items():
            t["res"][r] -= n
        p["killpoints"]["used"] += bp
        p["gold"] -= gold
        c = {"town_id": t["id"], "celebration_type": kind, "finished_at": self.now + self.celebration_seconds[kind]}
        p["celebrations"].append(c)
        cul = p["culture"]
        cul["points"] += 1
        while cul["points"] >= 3 * cul["level"] ** 2:
            cul["level"] += 1
        return c

    def battle_points(self, p):
        k = p["killpoints"]
        return max(0, k["att"] + k["def"] - k["used"])

    def player_notes(self, p):
        return [note("PlayerKillpoints", dict(p["killpoints"], id=p["id"])), note("PlayerLedger", {"id": p["id"], "gold": p["gold"]})]

    # ---- refetch records -----------------------------------------------------------------------
    def collection(self, p, name):
        towns = [self.towns[tid] for tid in p["towns"]]
        islands = {t["island_id"] for t in towns}
        if name == "Units":
            return [dict(t["units"], id=t["id"], home_town_id=t["id"], current_town_id=t["id"]) for t in towns]
        if name == "PlayerHeroes":
            return [dict(h) for h in p["heroes"]]
        if name == "FarmTowns":
            return [dict(f, island_x=self.islands[f["island_id"]]["x"], island_y=self.islands[f["island_id"]]["y"])
                    for f in self.farm_towns.values() if f["island_id"] in islands]
        if name == "FarmTownPlayerRelations":
            return [self.relation(p, r) for r in p["relations"].values() if self.farm_towns[r["farm_town_id"]]["island_id"] in islands]
        raise GameError(f"Unknown collection '{name}'")

    def model(self, p, name):
        if name == "PlayerLedger":
            return {"id": p["id"], "gold": p["gold"]}
        if name == "PlayerKillpoints":
            return dict(p["killpoints"], id=p["id"])
        if name == "PremiumFeatures":
            return dict(p["premium"], id=p["id"])
        if name == "PlayerGods":
            g = p["gods"]
            return {"id": p["id"], "fury": g["fury"], "max_favor": g["max_favor"], "max_fury": g["max_fury"],
                    "production_overview": {k: {"current": v, "production": 0} for k, v in g["favor"].items()}}
        raise GameError(f"Unknown model '{name}'")

    # ---- actions: (player, town or None, params) -> body ---------------------------------------
    def refetch(self, p, t, a):
        cols, mods = a.get("collections", []), a.get("models", [])
        return {"collections": {n: {"data": [{"d": d} for d in self.collection(p, n)]} for n in cols},
                "models": {n: {"data": self.model(p, n)} for n in mods}}

    def execute(self, p, t, a):
        kind, _, rid = str(a.get("model_url", "")).partition("/")
        rel = next((r for r in p["relations"].values() if str(r["id"]) == rid), None)
        if kind != "FarmTownPlayerRelation" or rel is None:
            raise GameError("Unknown model")
        t = self.need_town(t)
        if self.farm_towns[rel["farm_town_id"]]["island_id"] != t["island_id"]:
            raise GameError("The village is not on the island of this town")
        action, args, info, body = a.get("action_name"), a.get("arguments") or {}, self.relation(p, rel), {}
        if action in ("unlock", "upgrade"):
            if action == "unlock" and rel["relation_status"] != 0:
                raise GameError("The village is already unlocked")
            if action == "upgrade" and (rel["relation_status"] != 1 or rel["expansion_at"] or info["upgrade_cost"] is None):
                raise GameError("The village cannot be upgraded now")
            if self.battle_points(p) < info["upgrade_cost"]:
                raise GameError("Not enough battle points")
            p["killpoints"]["used"] += info["upgrade_cost"]
            if action == "unlock":
                rel.update(relation_status=1, expansion_stage=1, lootable_at=self.now)
            else:
                rel["expansion_at"] = self.now + info["upgrade_time"]
        elif action == "claim":
            if rel["relation_status"] != 1 or rel["lootable_at"] > self.now:
                raise GameError("The village cannot be looted yet")
            body["claimed"], _ = self.claim(t, self.option(args), [rel])
        else:
            raise GameError(f"Unknown action '{action}'")
        body.update(success=f"{action} done", notifications=[
            note("FarmTownPlayerRelation", self.relation(p, rel)), note("PlayerKillpoints", dict(p["killpoints"], id=p["id"]))])
        return body

    def option(self, a):
        option = int(a.get("option", 1))
        if not 1 <= option <= 4:
            raise GameError("option must be 1-4")
        return option

    def build(self, p, t, a, tear_down=False):
        t = self.need_town(t)
        b = a.get("building_id")
        if b not in BUILDINGS:
            raise GameError(f"Unknown building '{b}'")
        if len(t["orders"]) >= self.max_orders(t):
            raise GameError("The building queue is full")
        d = self.building_data(t)["building_data"][b]
        if tear_down:
            if not d["can_tear_down"]:
                raise GameError("The building cannot be torn down")
            seconds = d["tear_down_time"]
        else:
            if d["missing_dependencies"]:
                raise GameError("Requirements not met")
            if d["has_max_level"]:
                raise GameError("Maximum level reached")
            if not d["enough_resources"]:
                raise GameError("Not enough resources")
            if not d["enough_population"]:
                raise GameError("Not enough population")
            for r in RES:
                t["res"][r] -= d["resources_for"][r]
            seconds = d["build_time"]
        start = t["orders"][-1]["to_be_completed_at"] if t["orders"] else self.now
        o = {"id": self.new_id(), "town_id": t["id"], "building_type": b, "tear_down": tear_down,
             "created_at": self.now, "to_be_completed_at": start + seconds}
        t["orders"].append(o)
        return {"success": "Order placed", "notifications": [note("BuildingOrder", dict(o))]}

    def tear_down(self, p, t, a):
        return self.build(p, t, a, tear_down=True)

    def complete_for_free(self, p, t, a):
        t = self.need_town(t)
        o = t["orders"][0] if t["orders"] else None
        if o is None or str(o["id"]) != str(a.get("order_id")):
            raise GameError("Only the running order can be completed")
        left = o["to_be_completed_at"] - self.now
        if not 0 < left <= FREE_SECONDS:
            raise GameError("The order cannot be completed for free yet")
        t["orders"].pop(0)
        t["buildings"][o["building_type"]] += -1 if o["tear_down"] else 1
        for later in t["orders"]:
            later["to_be_completed_at"] -= left
        return {"success": "Order completed", "order_id": o["id"], "town_id": t["id"]}

    def farm_index(self, p, t, a):
        self.need_adviser(p, "captain")
        return {"towns": [{"id": x["id"], "name": x["name"], "island_x": self.islands[x["island_id"]]["x"],
                           "island_y": self.islands[x["island_id"]]["y"], "resources": self.resources(x),
                           "storage_volume": self.storage(x), "free_population": self.free_population(x)}
                          for x in map(self.towns.get, p["towns"])]}

    def farm_towns_for_town(self, p, t, a):
        t = self.need_town(t)
        rels = self.island_relations(p, t)
        rels.sort(key=lambda r: (r["relation_status"] != 1, r["lootable_at"], r["farm_town_id"]))
        listing = [{"id": r["farm_town_id"], "name": self.farm_towns[r["farm_town_id"]]["name"], "relation_id": r["id"],
                    "rel": r["relation_status"], "stage": r["expansion_stage"], "loot": r["lootable_at"],
                    "last_looted_at": r["last_looted_at"], "expansion_at": r["expansion_at"],
                    "resource_offer": self.farm_towns[r["farm_town_id"]]["resource_offer"],
                    "resource_demand": self.farm_towns[r["farm_town_id"]]["resource_demand"]} for r in rels]
        return {"farm_town_list": listing, "claim_resource_values": [self.loot(t, k, rels)[0] for k in (1, 2, 3, 4)]}

    def player_towns(self, p, a):
        ids = a.get("town_ids") or p["towns"]
        if any(i not in p["towns"] for i in ids):
            raise GameError("Unknown town")
        return [self.towns[i] for i in ids]

    def farm_towns_multiple(self, p, t, a):
        self.need_adviser(p, "captain")
        data = {}
        for x in self.player_towns(p, a):
            rels = self.island_relations(p, x)
            loads = {}
            for k in (1, 2, 3, 4):
                amount, seconds = self.loot(x, k, rels)
                loads[str(seconds)] = amount
            data[str(x["id"])] = {"loads_data": loads}
        return {"towns_data": data}

    def claim_loads_multiple(self, p, t, a):
        self.need_adviser(p, "captain")
        option, towns, notes, total = self.option(a), [], [], 0
        for x in self.player_towns(p, a):
            amount, claimed = self.claim(x, option, self.island_relations(p, x))
            total += len(claimed)
            notes += [note("FarmTownPlayerRelation", self.relation(p, r)) for r in claimed]
            towns.append(dict(self.resources(x), id=x["id"], storage_volume=self.storage(x),
                              free_population=self.free_population(x), claimed=amount,
                              booty_researched="LootCaverns" in x["researches"],
                              diplomacy_researched="TradeAgreement" in x["researches"],
                              pottery_researched="DolabraPottery" in x["researches"],
                              plow_researched="MasterColonists" in x["researches"]))
        if total == 0:
            raise GameError("No village is ready to be looted")
        return {"success": f"Looted {total} villages", "towns": towns, "notifications": notes}

    def get_chunks(self, p, t, a):
        return {"islands": list(self.islands.values())}

    def culture_overview(self, p, t, a):
        self.need_adviser(p, "curator")
        return dict(self.culture(p), celebrations=self.running(p),
                    towns=[{"id": x["id"], "name": x["name"], "startable": self.startable(p, x)} for x in map(self.towns.get, p["towns"])])

    def start_all(self, p, t, a):
        self.need_adviser(p, "curator")
        started = []
        for tid in p["towns"]:
            try:
                self.celebrate(p, self.towns[tid], a.get("celebration_type"))
                started.append(tid)
            except GameError:
                pass
        if not started:
            raise GameError("No town can start this celebration")
        return {"success": f"Started in {len(started)} towns", "started_town_ids": started, "notifications": self.player_notes(p)}

    def town_culture(self, p, t, a):
        t = self.need_town(t)
        return dict(self.culture(p), town_id=t["id"], celebrations=self.running(p, t), startable=self.startable(p, t))

    def start_celebration(self, p, t, a):
        t = self.need_town(t)
        c = self.celebrate(p, t, a.get("celebration_type"))
        return {"success": "Celebration started", "town_id": t["id"], "celebration_type": c["celebration_type"],
                "finished_at": c["finished_at"], "notifications": self.player_notes(p)}

    def hide_index(self, p, t, a):
        return self.hide(self.need_town(t))

    def store_iron(self, p, t, a):
        h = self.hide(self.need_town(t))
        amount = int(a.get("iron_to_store", 0))
        if h["level"] == 0:
            raise GameError("This town has no hide")
        if amount <= 0 or amount > h["iron"]:
            raise GameError("Not enough iron")
        if h["capacity"] is not None and h["stored"] + amount > h["capacity"]:
            raise GameError("The hide is too small")
        t["res"]["iron"] -= amount
        t["hide_stored"] += amount
        return dict(self.hide(t), success=f"Stored {amount} silver")

    def bandit_index(self, p, t, a):
        b, s = p["bandit"], p["bandit"]["stage"]
        need = 100 * s
        return {"stage": s, "completed": s > BANDIT_STAGES,
                "units_needed": {u: math.ceil(need / at) for u, (at, _) in UNITS.items() if at and u not in NAVAL},
                "pending_reward": b["pending_reward"], "battle_points_today": b["bp_today"]}

    def bandit_attack(self, p, t, a):
        t, b = self.need_town(t), p["bandit"]
        s, units = b["stage"], {u: int(n) for u, n in (a.get("units") or {}).items() if int(n) > 0}
        if s > BANDIT_STAGES:
            raise GameError("The bandit camp is cleared")
        if b["pending_reward"]:
            raise GameError("Collect or store the reward first")
        if not units or any(u not in UNITS or u in NAVAL for u in units):
            raise GameError("Send land units")
        if any(t["units"].get(u, 0) < n for u, n in units.items()):
            raise GameError("Not enough units in this town")
        won = sum(UNITS[u][0] * n for u, n in units.items()) >= 100 * s
        body = {"success": "Attack done", "won": won, "battle_points_gained": 0}
        if won:
            b.update(stage=s + 1, pending_reward=dict.fromkeys(RES, 200 * s), bp_today=b["bp_today"] + 10 * s)
            p["killpoints"]["att"] += 10 * s
            body["battle_points_gained"] = 10 * s
        else:
            for u, n in units.items():
                t["units"][u] -= n
        return dict(body, stage=b["stage"], notifications=[note("PlayerKillpoints", dict(p["killpoints"], id=p["id"]))])

    def bandit_claim(self, p, t, a):
        b = p["bandit"]
        if not b["pending_reward"]:
            raise GameError("No reward to claim")
        mode = a.get("mode")
        if mode == "collect":
            t = self.need_town(t)
            self.add_resources(t, b["pending_reward"])
        elif mode == "store":
            b["stored_rewards"].append(b["pending_reward"])
        else:
            raise GameError("mode must be collect or store")
        b["pending_reward"] = None
        return {"success": "Reward collected" if mode == "collect" else "Reward stored", "pending_reward": None, "stored_rewards": b["stored_rewards"],
                "resources": self.resources(t) if t else None}

    def need_town(self, t):
        if t is None:
            raise GameError("town_id is required")
        return t

    def need_adviser(self, p, name):
        if not self.adviser(p, name):
            raise GameError(f"The {name} is not active")

    ACTIONS = {
        ("frontend_bridge", "refetch"): refetch, ("frontend_bridge", "execute"): execute,
        ("building_main", "build"): build, ("building_main", "tear_down"): tear_down,
        ("building_main", "complete_for_free"): complete_for_free,
        ("farm_town_overviews", "index"): farm_index,
        ("farm_town_overviews", "get_farm_towns_for_town"): farm_towns_for_town,
        ("farm_town_overviews", "get_farm_towns_from_multiple_towns"): farm_towns_multiple,
        ("farm_town_overviews", "claim_loads_multiple"): claim_loads_multiple,
        ("map_data", "get_chunks"): get_chunks,
        ("town_overviews", "culture_overview"): culture_overview, ("town_overviews", "start_all_celebrations"): start_all,
        ("building_place", "culture"): town_culture, ("building_place", "start_celebration"): start_celebration,
        ("building_hide", "index"): hide_index, ("building_hide", "store_iron"): store_iron,
        ("bandit_camp", "index"): bandit_index, ("bandit_camp", "attack"): bandit_attack,
        ("bandit_camp", "claim_reward"): bandit_claim,
    }

    def call(self, p, controller, action, town_id, params):
        handler = self.ACTIONS.get((controller, action))
        if handler is None:
            raise GameError(f"Unknown request {controller}/{action}")
        town = None
        if town_id not in (None, ""):
            town = self.towns.get(int(town_id))
            if town is None or town["player_id"] != p["id"]:
                raise GameError("Unknown town")
        return handler(self, p, town, params)

    def login_world(self, p):
        w = self.world
        return {"id": w["id"], "name": w["name"], "description": w.get("description", ""), "best": w.get("best", False),
                "is_world_masters": w.get("is_world_masters", False), "type": w.get("type"),
                "started_at": self.started_at, "ended_at": None, "logged_in_at": p["logged_in_at"],
                "game_config": w["game_config"], "playing_on": bool(p["towns"])}


LOGIN_PAGE = """<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>Game login (stand-in)</title></head>
<body><div id="app">
<h1>Game login (local stand-in)</h1>
<input id="page_login_always-visible_input_player-identifier" placeholder="Player name">
<input id="page_login_always-visible_input_password" type="password" placeholder="Password">
<button id="page_login_always-visible_button_login">Log in</button>
<div id="message"></div>
</div>
<script>
var Login = {worlds: []};
var form = {identifier: '', password: ''};
document.getElementById('page_login_always-visible_input_player-identifier').addEventListener('input', function (e) { form.identifier = e.target.value; });
document.getElementById('page_login_always-visible_input_password').addEventListener('input', function (e) { form.password = e.target.value; });
document.getElementById('page_login_always-visible_button_login').addEventListener('click', function () {
  fetch('/login', {method: 'POST', headers: {'Content-Type': 'application/json'}, body: JSON.stringify(form)})
    .then(function (r) { return r.json(); })
    .then(function (res) {
      var message = document.getElementById('message'), old = document.getElementById('worlds');
      message.innerHTML = '';
      if (old) { old.remove(); }
      if (res.error) {
        var section = document.createElement('section');
        section.className = 'errorMessage__stub';
        section.textContent = res.error;
        message.appendChild(section);
        return;
      }
      Login.worlds = res.worlds;
      var list = document.createElement('div');
      list.id = 'worlds';
      res.worlds.forEach(function (w) {
        var a = document.createElement('a');
        a.href = '/game?world=' + encodeURIComponent(w.id);
        a.textContent = w.name + ' (' + w.id + ')';
        list.appendChild(a);
      });
      document.getElementById('app').appendChild(list);
    });
});
</script></body></html>
"""

GAME_PAGE = """<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>Game (stand-in)</title>
<style>body{font-family:sans-serif} td,th{padding:2px 8px;text-align:left}</style>
</head><body>
<h1>Game (local stand-in): <span id="title"></span></h1>
<div id="message"></div>
<table id="towns"></table>
<script>
var Game = __GAME__;
function pageState() {
  var x = new XMLHttpRequest();
  x.open('GET', '/game/page_state', false);
  x.send();
  return JSON.parse(x.responseText);
}
function copy(o) { return JSON.parse(JSON.stringify(o)); }
function makeTown(t) {
  return {
    id: t.id, name: t.name,
    getIslandCoordinateX: function () { return t.island_x; },
    getIslandCoordinateY: function () { return t.island_y; },
    researches: function () { var a = copy(t.researches); a.id = t.id; return {attributes: a}; },
    resources: function () { return copy(t.resources); },
    getProduction: function () { return copy(t.production); },
    getEspionageStorage: function () { return t.espionage_storage; },
    god: function () { return t.god; },
    buildingOrders: function () { return {models: t.orders.map(function (o) { return {attributes: copy(o)}; })}; }
  };
}
var ITowns = {
  getTowns: function () { var r = {}; pageState().towns.forEach(function (t) { r[t.id] = makeTown(t); }); return r; },
  getTown: function (id) { return this.getTowns()[id]; },
  getCurrentTown: function () { return this.getTown(Game.townId); }
};
var MM = {
  getModels: function () {
    var data = pageState().building_data, models = {};
    for (var id in data) { models[id] = {attributes: data[id]}; }
    return {BuildingBuildData: models};
  }
};
var jQuery = {
  each: function (o, f) {
    if (Array.isArray(o)) { for (var i = 0; i < o.length; i++) { if (f.call(o[i], i, o[i]) === false) break; } }
    else { for (var k in o) { if (Object.prototype.hasOwnProperty.call(o, k) && f.call(o[k], k, o[k]) === false) break; } }
    return o;
  }
};
var WMap = { removeFarmTownLootCooldownIconAndRefreshLootTimers: function () { render(); } };
var HumanMessage = {
  show: function (text, color) { var m = document.getElementById('message'); m.textContent = text; m.style.color = color; },
  success: function (text) { this.show(text, 'green'); },
  error: function (text) { this.show(text, 'red'); }
};
function esc(s) { return String(s).replace(/[&<>"]/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; }); }
function render() {
  fetch('/game/page_state').then(function (r) { return r.json(); }).then(function (s) {
    var rows = '<tr><th>Town</th><th>Wood</th><th>Stone</th><th>Iron</th><th>Storage</th><th>Free pop.</th><th>Hide</th><th>Orders</th></tr>';
    s.towns.forEach(function (t) {
      var orders = t.orders.map(function (o) {
        return esc(o.building_type) + (o.tear_down ? ' (tear down)' : '') + ' ' + new Date(o.to_be_completed_at * 1000).toLocaleTimeString();
      }).join(', ');
      rows += '<tr><td>' + (t.id == Game.townId ? '&#9656; ' : '') + esc(t.name) + '</td><td>' +
        t.resources.wood + '</td><td>' + t.resources.stone + '</td><td>' + t.resources.iron + '</td><td>' + t.resources.storage + '</td><td>' +
        t.resources.population + '</td><td>' + t.espionage_storage + '</td><td>' + orders + '</td></tr>';
    });
    document.getElementById('towns').innerHTML = rows;
  });
}
document.getElementById('title').textContent = Game.player_name + ' @ ' + Game.world_id;
render();
setInterval(render, 5000);
</script></body></html>
"""


class Handler(BaseHTTPRequestHandler):
    game = None
    sessions = {}

    def log_message(self, fmt, *args):
        pass

    def send(self, status, body, ctype="application/json; charset=utf-8", headers=()):
        data = (json.dumps(body) if ctype.startswith("application/json") else body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def redirect(self, to):
        self.send_response(302)
        self.send_header("Location", to)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def session(self):
        cookie = SimpleCookie(self.headers.get("Cookie", ""))
        sid = cookie["sid"].value if "sid" in cookie else None
        return sid, self.sessions.get(sid)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def route(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        g = self.game
        sid, session = self.session()
        if url.path == "/" and self.command == "GET":
            return self.send(200, LOGIN_PAGE, "text/html; charset=utf-8")
        if url.path == "/login" and self.command == "POST":
            try:
                form = json.loads(self.body() or "{}")
            except ValueError:
                form = {}
            with g.lock:
                g.tick()
                p = next((p for p in g.players.values() if p["name"] == form.get("identifier")), None)
                if p is None or p["password"] != form.get("password"):
                    return self.send(200, {"error": "Wrong player name or password"})
                p["logged_in_at"] = g.now
                sid = secrets.token_hex(16)
                self.sessions[sid] = {"player_id": p["id"], "csrf": secrets.token_hex(12)}
                worlds = [g.login_world(p)]
            return self.send(200, {"worlds": worlds}, headers=[("Set-Cookie", f"sid={sid}; Path=/; HttpOnly")])
        if url.path == "/favicon.ico":
            return self.send(204, "", "text/plain")
        if session is None:
            return self.redirect("/") if url.path == "/game" else self.send(403, {"error": "Not logged in"})
        with g.lock:
            g.tick()
            p = g.players[session["player_id"]]
            if url.path == "/game":
                if p["deleted"]:
                    return self.redirect("/")
                if query.get("world", [""])[0] != g.world["id"]:
                    return self.send(404, "Unknown world", "text/plain; charset=utf-8")
                game = {"player_id": p["id"], "player_name": p["name"], "world_id": g.world["id"], "csrfToken": session["csrf"],
                        "townId": p["towns"][0] if p["towns"] else None, "world_start": g.started_at}
                return self.send(200, GAME_PAGE.replace("__GAME__", json.dumps(game).replace("<", "\\u003c")), "text/html; charset=utf-8")
            if url.path == "/game/page_state":
                return self.send(200, g.page_state(p))
            controller = url.path[len("/game/"):] if url.path.startswith("/game/") else ""
            if not controller or "/" in controller:
                return self.send(404, {"error": "Not found"})
            if query.get("h", [""])[0] != session["csrf"]:
                return self.send(403, {"error": "Invalid CSRF token"})
            try:
                params = self.params()
                town_id = query.get("town_id", [None])[0]
                reply = g.call(p, controller, query.get("action", [""])[0], town_id, params)
            except (GameError, ValueError, TypeError) as e:
                reply = {"error": str(e)}
            return self.send(200, {"json": reply})

    def params(self):
        text = parse_qs(self.body()).get("json", [None])[0] if self.command == "POST" else None
        params = json.loads(text) if text else {}
        if not isinstance(params, dict):
            raise ValueError("Parameters must be a JSON object")
        return params


def main():
    parser = argparse.ArgumentParser(description="Stand-in game server for trying the bot locally.")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--world", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "world.json"))
    args = parser.parse_args()
    with open(args.world, encoding="utf-8") as f:
        Handler.game = Game(json.load(f), int(time.time()))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"Stand-in game server on http://127.0.0.1:{args.port} (world {Handler.game.world['id']})", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
