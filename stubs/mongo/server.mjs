// Stands in for a MongoDB server, which cannot be had here. It speaks MongoDB's wire protocol
// (OP_QUERY handshake, OP_MSG commands) on 127.0.0.1 and keeps databases in memory; bson encodes
// and decodes the documents and mingo does the query, update and aggregation work.
// Usage: node server.mjs [port]   (27017 by default)
import net from "node:net";
import { BSON, Long, ObjectId } from "bson";
import { Query, aggregate, find, update } from "mingo";

const port = Number(process.argv[2] ?? 27017);
const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const decodeOptions = { promoteLongs: false };
const databases = new Map();
let nextRequestId = 1, nextConnectionId = 1;

class CommandError extends Error {
  constructor(code, codeName, message) {
    super(message);
    this.code = code;
    this.codeName = codeName;
  }
}

function collection(db, name, create = true) {
  if (!databases.has(db)) databases.set(db, new Map());
  const colls = databases.get(db);
  if (!colls.has(name) && create) colls.set(name, { docs: [], indexes: [{ name: "_id_", key: { _id: 1 } }] });
  return colls.get(name);
}

const clone = (doc) => BSON.deserialize(BSON.serialize(doc), decodeOptions);
const sameValue = (a, b) => Buffer.from(BSON.serialize({ v: a })).equals(Buffer.from(BSON.serialize({ v: b })));
const cursorReply = (db, coll, docs) => ({ cursor: { firstBatch: docs, id: Long.fromNumber(0), ns: `${db}.${coll}` }, ok: 1 });

function hello(connectionId) {
  return {
    helloOk: true, ismaster: true, isWritablePrimary: true,
    maxBsonObjectSize: 16777216, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
    localTime: new Date(), minWireVersion: 0, maxWireVersion: 21, connectionId, readOnly: false, ok: 1,
  };
}

// Applies one update statement to a document and returns the new document. As on MongoDB, _id may
// be set only to its current value.
function applyUpdate(doc, u, arrayFilters) {
  if (Array.isArray(u)) {
    const [result] = aggregate([clone(doc)], u);
    if (!sameValue(result._id, doc._id)) throw new CommandError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
    return result;
  }
  if (!Object.keys(u).some((k) => k.startsWith("$"))) {
    if ("_id" in u && !sameValue(u._id, doc._id)) throw new CommandError(66, "ImmutableField", "After applying the update, the (immutable) field '_id' was found to have been altered");
    return { _id: doc._id, ...clone(u) };
  }
  const modifier = clone(u);
  if (modifier.$set && "_id" in modifier.$set) {
    if (!sameValue(modifier.$set._id, doc._id)) throw new CommandError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
    delete modifier.$set._id;
    if (Object.keys(modifier.$set).length === 0) delete modifier.$set;
  }
  const result = clone(doc);
  if (Object.keys(modifier).length > 0) update(result, modifier, arrayFilters);
  return result;
}

function runUpdate(db, cmd) {
  const coll = collection(db, cmd.update);
  let n = 0, nModified = 0;
  const upserted = [], writeErrors = [];
  cmd.updates.forEach((stmt, index) => {
    try {
      const query = new Query(stmt.q ?? {});
      const targets = coll.docs.filter((d) => query.test(d)).slice(0, stmt.multi ? undefined : 1);
      for (const doc of targets) {
        const result = applyUpdate(doc, stmt.u, stmt.arrayFilters);
        n++;
        if (!sameValue(result, doc)) {
          coll.docs[coll.docs.indexOf(doc)] = result;
          nModified++;
        }
      }
      if (targets.length === 0 && stmt.upsert) {
        const seed = Object.fromEntries(Object.entries(stmt.q ?? {}).filter(([k, v]) => !k.startsWith("$") && !(v && typeof v === "object" && Object.keys(v).some((x) => x.startsWith("$")))));
        const doc = applyUpdate({ _id: seed._id ?? new ObjectId(), ...seed }, stmt.u, stmt.arrayFilters);
        coll.docs.push(doc);
        upserted.push({ index, _id: doc._id });
        n++;
      }
    } catch (e) {
      writeErrors.push({ index, code: e.code ?? 9, errmsg: e.message });
    }
  });
  const reply = { n, nModified, ok: 1 };
  if (upserted.length) reply.upserted = upserted;
  if (writeErrors.length) reply.writeErrors = writeErrors;
  return reply;
}

function runInsert(db, cmd) {
  const coll = collection(db, cmd.insert);
  let n = 0;
  const writeErrors = [];
  for (const [index, doc] of cmd.documents.entries()) {
    if (!("_id" in doc)) doc._id = new ObjectId();
    if (coll.docs.some((d) => sameValue(d._id, doc._id))) {
      writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${cmd.insert} index: _id_` });
      if (cmd.ordered !== false) break;
      continue;
    }
    coll.docs.push(doc);
    n++;
  }
  return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
}

function runDelete(db, cmd) {
  const coll = collection(db, cmd.delete);
  let n = 0;
  for (const stmt of cmd.deletes) {
    const query = new Query(stmt.q ?? {});
    const matched = coll.docs.filter((d) => query.test(d)).slice(0, stmt.limit === 1 ? 1 : undefined);
    coll.docs = coll.docs.filter((d) => !matched.includes(d));
    n += matched.length;
  }
  return { n, ok: 1 };
}

function runFind(db, cmd) {
  const coll = collection(db, cmd.find, false);
  let cursor = find(coll?.docs ?? [], cmd.filter ?? {}, cmd.projection);
  if (cmd.sort) cursor = cursor.sort(cmd.sort);
  if (cmd.skip) cursor = cursor.skip(cmd.skip);
  if (cmd.limit) cursor = cursor.limit(Math.abs(cmd.limit));
  return cursorReply(db, cmd.find, cursor.all());
}

const commands = {
  hello: (db, cmd, conn) => hello(conn.id),
  ismaster: (db, cmd, conn) => hello(conn.id),
  ping: () => ({ ok: 1 }),
  buildinfo: () => ({ version: "7.0.0", versionArray: [7, 0, 0, 0], ok: 1 }),
  endsessions: () => ({ ok: 1 }),
  create: (db, cmd) => {
    if (collection(db, cmd.create, false)) throw new CommandError(48, "NamespaceExists", `Collection ${db}.${cmd.create} already exists.`);
    collection(db, cmd.create);
    return { ok: 1 };
  },
  createindexes: (db, cmd) => {
    const created = !collection(db, cmd.createIndexes, false);
    const coll = collection(db, cmd.createIndexes);
    const before = coll.indexes.length;
    for (const index of cmd.indexes) {
      if (!coll.indexes.some((i) => i.name === index.name)) coll.indexes.push(index);
    }
    return { createdCollectionAutomatically: created, numIndexesBefore: before, numIndexesAfter: coll.indexes.length, ok: 1 };
  },
  drop: (db, cmd) => {
    databases.get(db)?.delete(cmd.drop);
    return { ok: 1 };
  },
  dropdatabase: (db) => {
    databases.delete(db);
    return { ok: 1 };
  },
  insert: runInsert,
  update: runUpdate,
  delete: runDelete,
  find: runFind,
  aggregate: (db, cmd) => {
    const coll = collection(db, cmd.aggregate, false);
    return cursorReply(db, cmd.aggregate, aggregate(coll?.docs ?? [], cmd.pipeline));
  },
};

function runCommand(cmd, conn) {
  const name = Object.keys(cmd)[0];
  const handler = commands[name.toLowerCase()];
  try {
    if (!handler) throw new CommandError(59, "CommandNotFound", `no such command: '${name}'`);
    return handler(cmd.$db ?? "admin", cmd, conn);
  } catch (e) {
    return { ok: 0, errmsg: e.message, code: e.code ?? 8000, codeName: e.codeName ?? "InternalError" };
  }
}

function header(length, responseTo, opCode) {
  const buf = Buffer.alloc(16);
  buf.writeInt32LE(length, 0);
  buf.writeInt32LE(nextRequestId++, 4);
  buf.writeInt32LE(responseTo, 8);
  buf.writeInt32LE(opCode, 12);
  return buf;
}

function opReply(requestId, doc) {
  const body = Buffer.from(BSON.serialize(doc));
  const fields = Buffer.alloc(20);
  fields.writeInt32LE(0, 0); // responseFlags
  fields.writeBigInt64LE(0n, 4); // cursorID
  fields.writeInt32LE(0, 12); // startingFrom
  fields.writeInt32LE(1, 16); // numberReturned
  return Buffer.concat([header(16 + 20 + body.length, requestId, OP_REPLY), fields, body]);
}

function opMsg(requestId, doc) {
  const body = Buffer.from(BSON.serialize(doc));
  const flags = Buffer.alloc(5); // flagBits 0, section kind 0
  return Buffer.concat([header(16 + 5 + body.length, requestId, OP_MSG), flags, body]);
}

// Reads an OP_MSG body: kind 0 is the command, kind 1 adds documents under its identifier.
function parseMsg(body) {
  const flagBits = body.readUInt32LE(0);
  const end = flagBits & 1 ? body.length - 4 : body.length;
  let cmd = null;
  const sequences = {};
  for (let pos = 4; pos < end;) {
    const kind = body[pos++];
    if (kind === 0) {
      const size = body.readInt32LE(pos);
      cmd = BSON.deserialize(body.subarray(pos, pos + size), decodeOptions);
      pos += size;
    } else {
      const size = body.readInt32LE(pos);
      const sectionEnd = pos + size;
      const nameEnd = body.indexOf(0, pos + 4);
      const identifier = body.toString("utf8", pos + 4, nameEnd);
      const docs = [];
      for (let p = nameEnd + 1; p < sectionEnd;) {
        const docSize = body.readInt32LE(p);
        docs.push(BSON.deserialize(body.subarray(p, p + docSize), decodeOptions));
        p += docSize;
      }
      sequences[identifier] = docs;
      pos = sectionEnd;
    }
  }
  return { cmd: Object.assign(cmd, sequences), moreToCome: (flagBits & 2) !== 0 };
}

function handleMessage(socket, conn, msg) {
  const requestId = msg.readInt32LE(4);
  const opCode = msg.readInt32LE(12);
  const body = msg.subarray(16);
  if (opCode === OP_QUERY) {
    let pos = body.indexOf(0, 4) + 1 + 8; // flags, fullCollectionName, numberToSkip, numberToReturn
    const query = BSON.deserialize(body.subarray(pos, pos + body.readInt32LE(pos)), decodeOptions);
    const cmd = query.$query ?? query;
    socket.write(opReply(requestId, runCommand({ ...cmd, $db: "admin" }, conn)));
  } else if (opCode === OP_MSG) {
    const { cmd, moreToCome } = parseMsg(body);
    const reply = runCommand(cmd, conn);
    if (!moreToCome) socket.write(opMsg(requestId, reply));
  } else {
    socket.destroy();
  }
}

const server = net.createServer((socket) => {
  const conn = { id: nextConnectionId++ };
  let pending = Buffer.alloc(0);
  socket.on("data", (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      handleMessage(socket, conn, pending.subarray(0, length));
      pending = pending.subarray(length);
    }
  });
  socket.on("error", () => socket.destroy());
});

server.listen(port, "127.0.0.1", () => console.log(`mongo stand-in listening on 127.0.0.1:${port}`));
