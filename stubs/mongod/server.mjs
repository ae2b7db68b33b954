// Stand-in for a MongoDB server, which is not served here: it speaks MongoDB's wire protocol on
// 127.0.0.1, holds every database in memory, and hands query, update and pipeline work to mingo.
// It answers the commands that this library and the .NET driver send; anything else gets ok: 0.
// The port is the setting MONGO_STANDIN_PORT (27017 when unset).
import net from "node:net";
import { BSON, Long, ObjectId } from "bson";
import "mingo/init/system";
import { Aggregator, Query } from "mingo";
import { createUpdater } from "mingo/updater";

const port = Number(process.env.MONGO_STANDIN_PORT ?? 27017);
const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const update = createUpdater({ cloneMode: "none" });
const databases = new Map();
let lastRequestId = 0;

class CommandError extends Error {
  constructor(code, codeName, message) {
    super(message);
    this.code = code;
    this.codeName = codeName;
  }
}

const database = (name) => {
  if (!databases.has(name)) databases.set(name, new Map());
  return databases.get(name);
};

const collection = (db, name, create = true) => {
  const collections = database(db);
  if (!collections.has(name)) {
    if (!create) throw new CommandError(26, "NamespaceNotFound", `ns does not exist: ${db}.${name}`);
    collections.set(name, { docs: [], indexes: [{ v: 2, key: { _id: 1 }, name: "_id_" }] });
  }
  return collections.get(name);
};

const clone = (doc) => BSON.deserialize(BSON.serialize(doc));
const canonical = (value) => BSON.EJSON.stringify(value ?? null, { relaxed: false });
const valueAt = (doc, path) => path.split(".").reduce((value, key) => value?.[key], doc);
// An index's definition without its version, its options in a fixed order.
const definition = ({ v, ...spec }) => canonical(Object.fromEntries(Object.entries(spec).sort(([a], [b]) => a.localeCompare(b))));
const cursor = (db, name, firstBatch) => ({ cursor: { id: Long.ZERO, ns: `${db}.${name}`, firstBatch }, ok: 1 });

// Refuses a document that repeats, on any unique index, the key of another stored document.
const checkUnique = (coll, doc, db, name, replaced = null) => {
  for (const index of coll.indexes.filter((e) => e.unique || e.name === "_id_")) {
    const fields = Object.keys(index.key);
    const key = canonical(fields.map((field) => valueAt(doc, field)));
    const other = coll.docs.find((e) => e !== replaced && canonical(fields.map((field) => valueAt(e, field))) === key);
    if (other) {
      throw new CommandError(11000, "DuplicateKey",
        `E11000 duplicate key error collection: ${db}.${name} index: ${index.name} dup key: ${key}`);
    }
  }
};

// Runs each write in order; an ordered batch stops at the first refused one.
const writeEach = (items, ordered, write) => {
  const writeErrors = [];
  for (const [index, item] of items.entries()) {
    try {
      write(item, index);
    } catch (error) {
      if (!(error instanceof CommandError)) throw error;
      writeErrors.push({ index, code: error.code, errmsg: error.message });
      if (ordered !== false) break;
    }
  }
  return writeErrors.length ? { writeErrors } : {};
};

const applyUpdate = (doc, change, arrayFilters) => {
  const operators = Object.entries(change);
  if (!operators.length || !operators[0][0].startsWith("$")) {
    return { doc: { _id: doc._id, ...change }, modified: canonical({ _id: doc._id, ...change }) !== canonical(doc) };
  }
  let modified = false;
  for (const [operator, args] of operators) {
    modified = update(doc, { [operator]: args }, arrayFilters ?? []).length > 0 || modified;
  }
  return { doc, modified };
};

// The fields an upsert's new document takes from the filter's equalities.
const seedFrom = (filter) => {
  const seed = {};
  for (const [key, value] of Object.entries(filter ?? {})) {
    if (!key.startsWith("$") && !(value && typeof value === "object" && Object.keys(value).some((e) => e.startsWith("$")))) {
      seed[key] = value;
    }
  }
  return seed;
};

const commands = {
  hello: () => ({
    helloOk: true,
    isWritablePrimary: true,
    ismaster: true,
    maxBsonObjectSize: 16 * 1024 * 1024,
    maxMessageSizeBytes: 48000000,
    maxWriteBatchSize: 100000,
    localTime: new Date(),
    logicalSessionTimeoutMinutes: 30,
    connectionId: 1,
    minWireVersion: 0,
    maxWireVersion: 17,
    readOnly: false,
    ok: 1,
  }),
  ping: () => ({ ok: 1 }),
  endSessions: () => ({ ok: 1 }),

  listCollections: (cmd, db) => {
    const all = [...database(db).keys()].map((name) => ({
      name,
      type: "collection",
      options: {},
      info: { readOnly: false },
      idIndex: { v: 2, key: { _id: 1 }, name: "_id_" },
    }));
    return cursor(db, "$cmd.listCollections", new Query(cmd.filter ?? {}).find(all).all());
  },

  create: (cmd, db) => {
    if (database(db).has(cmd.create)) {
      throw new CommandError(48, "NamespaceExists", `Collection ${db}.${cmd.create} already exists.`);
    }
    collection(db, cmd.create);
    return { ok: 1 };
  },

  insert: (cmd, db) => {
    const coll = collection(db, cmd.insert);
    let n = 0;
    const errors = writeEach(cmd.documents ?? [], cmd.ordered, (doc) => {
      doc._id ??= new ObjectId();
      checkUnique(coll, doc, db, cmd.insert);
      coll.docs.push(doc);
      n++;
    });
    return { n, ...errors, ok: 1 };
  },

  find: (cmd, db) => {
    const coll = collection(db, cmd.find);
    let found = new Query(cmd.filter ?? {}).find(coll.docs, cmd.projection);
    if (cmd.sort) found = found.sort(cmd.sort);
    if (cmd.skip) found = found.skip(cmd.skip);
    if (cmd.limit) found = found.limit(Math.abs(cmd.limit));
    return cursor(db, cmd.find, found.all());
  },

  aggregate: (cmd, db) =>
    cursor(db, cmd.aggregate, new Aggregator(cmd.pipeline ?? []).run(collection(db, cmd.aggregate).docs)),

  update: (cmd, db) => {
    const coll = collection(db, cmd.update);
    let n = 0, nModified = 0;
    const upserted = [];
    const errors = writeEach(cmd.updates ?? [], cmd.ordered, (spec, index) => {
      const query = new Query(spec.q ?? {});
      const matched = coll.docs.filter((doc) => query.test(doc));
      if (!matched.length && spec.upsert) {
        const { doc } = applyUpdate(clone(seedFrom(spec.q)), spec.u, spec.arrayFilters);
        doc._id ??= new ObjectId();
        checkUnique(coll, doc, db, cmd.update);
        coll.docs.push(doc);
        upserted.push({ index, _id: doc._id });
        n++;
        return;
      }
      for (const stored of spec.multi ? matched : matched.slice(0, 1)) {
        const { doc, modified } = applyUpdate(clone(stored), spec.u, spec.arrayFilters);
        checkUnique(coll, doc, db, cmd.update, stored);
        coll.docs[coll.docs.indexOf(stored)] = doc;
        n++;
        if (modified) nModified++;
      }
    });
    return { n, nModified, ...(upserted.length ? { upserted } : {}), ...errors, ok: 1 };
  },

  delete: (cmd, db) => {
    const coll = collection(db, cmd.delete);
    let n = 0;
    for (const spec of cmd.deletes ?? []) {
      const query = new Query(spec.q ?? {});
      const matched = coll.docs.filter((doc) => query.test(doc));
      const removed = new Set(spec.limit ? matched.slice(0, spec.limit) : matched);
      coll.docs = coll.docs.filter((doc) => !removed.has(doc));
      n += removed.size;
    }
    return { n, ok: 1 };
  },

  createIndexes: (cmd, db) => {
    const created = !database(db).has(cmd.createIndexes);
    const coll = collection(db, cmd.createIndexes);
    const before = coll.indexes.length;
    for (const spec of cmd.indexes ?? []) {
      const { v, ...wanted } = spec;
      const sameKey = coll.indexes.find((e) => canonical(e.key) === canonical(wanted.key));
      const sameName = coll.indexes.find((e) => e.name === wanted.name);
      if (sameKey && definition(sameKey) === definition(wanted)) continue;
      if (sameKey) {
        throw new CommandError(85, "IndexOptionsConflict",
          `An equivalent index already exists with a different name or options: ${sameKey.name}`);
      }
      if (sameName) {
        throw new CommandError(86, "IndexKeySpecsConflict",
          `An existing index has the same name as the requested index but different keys: ${wanted.name}`);
      }
      coll.indexes.push({ v: 2, ...wanted });
    }
    return { createdCollectionAutomatically: created, numIndexesBefore: before, numIndexesAfter: coll.indexes.length, ok: 1 };
  },

  dropIndexes: (cmd, db) => {
    const coll = collection(db, cmd.dropIndexes, false);
    const was = coll.indexes.length;
    const names = cmd.index === "*" ? null : [cmd.index].flat();
    coll.indexes = coll.indexes.filter((e) => e.name === "_id_" || (names && !names.includes(e.name)));
    return { nIndexesWas: was, ok: 1 };
  },

  listIndexes: (cmd, db) => cursor(db, cmd.listIndexes, collection(db, cmd.listIndexes, false).indexes),
};
commands.isMaster = commands.ismaster = commands.hello;

const run = (body) => {
  const name = Object.keys(body)[0];
  const db = body.$db ?? "admin";
  try {
    if (!Object.hasOwn(commands, name)) {
      throw new CommandError(59, "CommandNotFound", `no such command: '${name}'`);
    }
    return commands[name](body, db);
  } catch (error) {
    const known = error instanceof CommandError;
    return { ok: 0, errmsg: error.message, code: known ? error.code : 2, codeName: known ? error.codeName : "BadValue" };
  }
};

const frame = (responseTo, opCode, payload) => {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + payload.length, 0);
  header.writeInt32LE(++lastRequestId, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, payload]);
};

const readCString = (buffer, offset) => {
  const end = buffer.indexOf(0, offset);
  return [buffer.toString("utf8", offset, end), end + 1];
};

// One request in, at most one reply out.
const handle = (message) => {
  const requestId = message.readInt32LE(4);
  const opCode = message.readInt32LE(12);

  if (opCode === OP_QUERY) {
    const [namespace, afterName] = readCString(message, 20);
    const size = message.readInt32LE(afterName + 8);
    let body = BSON.deserialize(message.subarray(afterName + 8, afterName + 8 + size));
    if (body.$query) body = body.$query;
    body.$db ??= namespace.split(".")[0];
    const reply = BSON.serialize(run(body));
    const prefix = Buffer.alloc(20);
    prefix.writeInt32LE(1, 16);
    return frame(requestId, OP_REPLY, Buffer.concat([prefix, reply]));
  }

  if (opCode === OP_MSG) {
    const flags = message.readUInt32LE(16);
    const end = message.length - (flags & 1 ? 4 : 0);
    let body = {};
    const sequences = {};
    for (let offset = 20; offset < end;) {
      const kind = message[offset++];
      const size = message.readInt32LE(offset);
      if (kind === 0) {
        body = BSON.deserialize(message.subarray(offset, offset + size));
      } else {
        const [identifier, first] = readCString(message, offset + 4);
        const docs = [];
        for (let at = first; at < offset + size; at += message.readInt32LE(at)) {
          docs.push(BSON.deserialize(message.subarray(at, at + message.readInt32LE(at))));
        }
        sequences[identifier] = docs;
      }
      offset += size;
    }
    const reply = run({ ...body, ...sequences });
    if (flags & 2) return null;
    return frame(requestId, OP_MSG, Buffer.concat([Buffer.alloc(5), BSON.serialize(reply)]));
  }

  return null;
};

const server = net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on("data", (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const reply = handle(pending.subarray(0, length));
      pending = pending.subarray(length);
      if (reply) socket.write(reply);
    }
  });
  socket.on("error", () => socket.destroy());
});

server.listen(port, "127.0.0.1", () => console.log(`mongod stand-in listening on 127.0.0.1:${port}`));
